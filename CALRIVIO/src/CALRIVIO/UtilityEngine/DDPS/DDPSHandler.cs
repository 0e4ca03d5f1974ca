/*
 * Implements a line-based console protocol: a greeting, then one "task;data" line per record, and
 * a lone "*" line ending each task. GetTask reads the next request from standard input.
 */
namespace CALRIVIO.UtilityEngine.DDPS
{
    public class DDPSHandler : IDDPSHandler
    {
        public virtual string DDPSGreeting => "scanner has been initialized";

        public string? GetTask()
        {
            return Console.ReadLine();
        }

        public virtual void Greeting()
        {
            Console.WriteLine(DDPSGreeting);
            Console.Out.Flush();
        }

        public virtual void TaskData(string task, string str)
        {
            Console.WriteLine($"{task};{str}");
        }

        public virtual void TaskEnd()
        {
            Console.WriteLine("*");
            Console.Out.Flush();
        }
    }
}
