/*
 * Runs the console on the arguments, disposes it, and returns its exit code.
 */
using CalrivioNonWindowsParser;

class Program {
    static int Main(string[] args){
        using(var calrivio = new CalrivioNWConsole()){
            return calrivio.RunMain(args);
        }
    }
}
