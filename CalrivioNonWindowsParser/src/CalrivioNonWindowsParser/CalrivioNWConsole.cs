/*
 * Provides the command-line front end for non-Windows inputs. It supplies four parser contexts
 * (APK, DEX, ELF and Mach-O) that share one root logger. RunMain(string[]) declares the options
 * and binds them to a root command whose handler reads the values back, normalizes the product
 * through ParseProduct, checks the spec version and picks an operating mode. It then builds a
 * CalrivioContext and registers the parsers. Finally it either dumps the default localizations or
 * runs RunMain(ctx, input, output). The exit code is 0 on success, 1 when processing returns
 * false, and 2 when an exception reaches the outer catch.
 */
using System.CommandLine.Binding;
using System.CommandLine.NamingConventionBinder;
using System.Globalization;
using System.Reflection;
using CALRIVIO.Parsers;
using CALRIVIO.Parsers.Android.Context;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Linux.Context;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Osx.Context;
using CALRIVIO.UtilityEngine;

namespace CalrivioNonWindowsParser;

public class CalrivioNWConsole : CalrivioConsole {
    /// <summary>
    /// The null-forgiving operator asserts that the executing assembly's name carries a version.
    /// </summary>
    public override Version                                                 ParserVersion  => Assembly.GetExecutingAssembly().GetName().Version!;
    /// <summary>
    /// A new dictionary is built on every access, holding the single product "calrivio" with one
    /// accepted version.
    /// </summary>
    public override Dictionary<string, HashSet<string>>                     KnownProducts  => new() { { "calrivio", new() { "3.0.0.0" } } };
    /// <summary>
    /// Each of the four contexts receives the same root logger.
    /// </summary>
    protected override IEnumerable<ParserContext> CreateParsers(CalrivioContext    ctx,
                                                                ICalrivioLogger    rootLog){
        return new ParserContext[]{
                   new ApkContext(rootLog),
                   new DexContext(rootLog),
                   new ElfContext(rootLog),
                   new MachoContext(rootLog),
               };
    }

    public int RunMain(string[] args){
        try {
            var input   = new System.CommandLine.Option<FileInfo?>(["--input"],         "Input file");
            var output  = new System.CommandLine.Option<FileInfo?>(["--output"],        "Output file");
            var specV   = new System.CommandLine.Option<string?>(["--spec"],            "Set expected spec version"){IsRequired = true };
            var product = new System.CommandLine.Option<string?>(["--product"],         "Set product name");
            var prodVer = new System.CommandLine.Option<string?>(["--product-version"], "Set product version");
            var scanner = new System.CommandLine.Option<string?>(["--scanner"],         "Path to CALRIVIO scanner");
            var usock   = new System.CommandLine.Option<string?>(["--unix-socket"],     "Path to unix socket");
            var jsonIndent = new System.CommandLine.Option<bool>(["--indent"],          "Print indented json");
            var basesJson = new System.CommandLine.Option<string?>(["--bases"],         "Path to bases description json");
            var ddps    = new System.CommandLine.Option<bool>(["--ddps"],               "DDPS mode");
            var ignoreLoc = new System.CommandLine.Option<bool>(["--ignore-locale"],    "Ignore locale and apply default values. This option can be used to extract all known keys for selected file type.");
            
            
            // Hidden options still parse but are left out of the help text.
            var dump    = new System.CommandLine.Option<bool>(["--dump-locale"],        "save all known default localizations and exit"){ IsHidden = true };
            var usock_legacy = new System.CommandLine.Option<string?>(["--unix_socket"],     "Path to unix socket"){ IsHidden = true };
            
            // The same anonymous object goes to AddOptions and SetHandlerDict, and the handler
            // reads each value through arg.Opts using these member names, so renaming a member
            // here means renaming it at every arg.Get call.
            var opts = new {
                input, output, specV, productN = product, productV = prodVer, scanner, usock, jsonIndent, basesJson, ddps, ignoreLoc, dumpLoc = dump, usock_legacy,
            };
            
            var rootCmd = HandlerExt.AddOptions(new System.CommandLine.RootCommand("Generates json with api data and layout describing input file"), opts);
            
            return System.CommandLine.CommandExtensions.Invoke(HandlerExt.SetHandlerDict(rootCmd, arg => {
                var log       = new CalrivioGenericLogger();
                var ddpsMode  = arg.Get(arg.Opts.ddps);
                var outputF   = arg.Get(arg.Opts.output);
                var indent    = arg.Get(arg.Opts.jsonIndent);
                var inputF    = arg.Get(arg.Opts.input);
                var ignoreLocale = arg.Get(arg.Opts.ignoreLoc);
                var productName    = arg.Get(arg.Opts.productN);
                var productVersion = arg.Get(arg.Opts.productV);
                // When both spellings are given, --unix-socket wins over the legacy --unix_socket.
                var srvSocket = arg.Get(arg.Opts.usock) ?? arg.Get(arg.Opts.usock_legacy);
                // --spec is required, but a missing value still falls back to a placeholder that
                // fails integer parsing below.
                var specNum   = arg.Get(arg.Opts.specV) ?? "<empty>";
                var scannerPath = arg.Get(arg.Opts.scanner) ?? "";

                (productName, productVersion) = ParseProduct(log, productName, productVersion);
                
                int specVer;

                // Invariant culture keeps parsing independent of the machine locale, so "abc"
                // throws InvalidDataException while "2" parses and is then rejected as
                // unsupported.
                if(!int.TryParse(specNum, NumberStyles.Integer, CultureInfo.InvariantCulture, out specVer))
                    throw new InvalidDataException($"Invalid spec version '{specNum}'");

                if(specVer is <= 0 or > 1) //Current providers will work only on V1
                    throw new NotImplementedException($"Spec version '{specVer}' not supported");

                // --ddps takes precedence over a socket path, so passing both still runs in
                // DDPS mode.
                OperatingMode opMode = ddpsMode               ?   OperatingMode.DDPS
                                     : srvSocket != null      ? OperatingMode.UnixSocket
                                     :                          OperatingMode.File
                                     ;

                // The context is built from the product values returned by ParseProduct, not the
                // raw option values.
                var ctx = new CalrivioContext(productName, productVersion, specVer, scannerPath, indent, ignoreLocale, srvSocket, opMode);

                // Registration happens before the --dump-locale check, so the dump also runs after
                // the parsers are registered.
                RegisterParsers(ctx, log);
                
                if(arg.Get(arg.Opts.dumpLoc)) {
                    DumpDefaultLocale(log);
                    return 0;
                }
                
                // A false result from processing maps to exit code 1, and true maps to 0.
                return !RunMain(ctx, inputF, outputF) ? 1 : 0;
            }, opts), args);
        }catch(Exception ex){
            // Any exception that propagates to here is printed in full to stderr and yields exit
            // code 2.
            Console.Error.WriteLine(ex);
            return 2;
        }
    }
}
