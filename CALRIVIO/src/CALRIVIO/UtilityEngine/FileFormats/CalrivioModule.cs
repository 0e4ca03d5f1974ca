/*
 * Runs one chosen parser over a stream and packages the outcome in a KModuleResult. Run creates
 * the parser from the stored ParserContext and parses the stream while leaving it open. It then
 * turns the raw data into a UI layout using the localizer and marks the result OK. A
 * ModuleReportLogger sends every step's log both to the console logger and into the result.
 * Failures are caught and stored as a status, so Run returns a result instead of throwing.
 */
using System.IO;
using CALRIVIO.Parsers;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.UtilityEngine.FileFormats
{
    public class CalrivioModule
    {
        private string Tag;
        private LogLevel Level;
        private ParserContext Ctx;
        public readonly string ModuleName;

        public CalrivioModule(LogLevel level, ParserContext ctx)
        {
            Level = level;
            Tag = GetType().Name;
            Ctx = ctx;
            ModuleName = ctx.Name;
        }

        public KModuleResult Run(Stream fs, LocalizationLoader localizer, ICalrivioLogger console, CancellationToken token)
        {
            var res = new KModuleResult(ModuleName);
            var reportLogger = new ModuleReportLogger(res, Level, console);
            try {
                // Each null step is turned into an exception, so it reaches the generic catch and
                // ends as StatusCode.Failed.
                var parser = Ctx.CreateParser(reportLogger) ?? throw new NullReferenceException("Could not create parser");
                reportLogger.Info(Tag, $"Parsing file with {parser.GetType()}");
                var rawData = parser.LoadFromStream(fs, leaveOpen: true, token) ?? throw new NullReferenceException($"Failed to parse file (null returned)");
                reportLogger.Info(Tag, $"Formatting layout");
                var fileTree = rawData.ToUI(localizer) ?? throw new NullReferenceException("Layout cannot be null");
                res.SetOk(rawData, fileTree);
                reportLogger.Info(Tag, $"Layout created");
            }
            catch (UnknownFormatException e)
            {
                // This handler comes before the general one, so an unrecognised format maps to
                // NotSupported rather than Failed.
                reportLogger.Fatal(Tag, $"Unknown file format", e);
                res.SetFailed(StatusCode.NotSupported);
            }
            catch (Exception e)
            {
                reportLogger.Fatal(Tag, $"Generic error creating layout", e);
                res.SetFailed(StatusCode.Failed);
            }
            return res;
        }
    }
}
