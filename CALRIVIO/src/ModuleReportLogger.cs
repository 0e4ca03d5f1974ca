/*
 * Sends records to an optional console logger and also adds them to a KModuleResult. The level is
 * capped at WARNING, so warnings and more severe records always pass even when a stricter level is
 * requested.
 */
using CALRIVIO.Parsers;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout.Model;

public class ModuleReportLogger : CalrivioGenericLogger
{
    private readonly KModuleResult Root;
    private readonly ICalrivioLogger? Console;
    public ModuleReportLogger(KModuleResult root, LogLevel logLevel, ICalrivioLogger console) : base(logLevel > LogLevel.WARNING ? LogLevel.WARNING : logLevel)
    {
        Console = console;
        Root = root;
    }

    public override void Log(LogLevel logLevel, string tag, string message, Exception? e)
    {
        if (logLevel < Level) return;
        Console?.Log(logLevel, tag, message, e);
        Root.AddLog(logLevel.ToString(), tag, message, e);
    }
}
