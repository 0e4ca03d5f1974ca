/*
 * Describes one kind of parser: subclasses supply a name, test data through Recognize and build
 * parsers, while the base keeps a root logger.
 */
using System;
using CALRIVIO.Parsers.Logging;

namespace CALRIVIO.Parsers.Context;

public abstract class ParserContext:IDisposable
{
    public readonly ICalrivioLogger RootLog;
    public abstract string Name { get; }
    public abstract AbstractParser CreateParser(ICalrivioLogger log);
    public abstract bool Recognize(ICalrivioLogger log, ScratchPad data);
    public ParserContext(ICalrivioLogger rootLog)
    {
        this.RootLog = rootLog;
    }

    /// <summary>
    /// Subclasses override this to release their resources; the base version does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
