/*
 * Abstract base for parsers: subclasses implement LoadFromStream to turn a stream into KRawData,
 * using the logger given once at construction.
 */
using System.IO;
using System.Threading;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout.Model;
namespace CALRIVIO.Parsers
{
    public abstract class AbstractParser
    {
        public readonly ICalrivioLogger Log;
        public abstract KRawData LoadFromStream(Stream s,bool leaveOpen,CancellationToken token);

        protected AbstractParser(ICalrivioLogger log)
        {
            this.Log = log;
        }
    }
}
