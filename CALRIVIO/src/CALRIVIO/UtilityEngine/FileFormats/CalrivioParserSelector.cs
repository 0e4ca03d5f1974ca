/*
 * Keeps a set of parser contexts and, for a stream, lazily yields a CalrivioModule for each
 * context that recognizes the data. The HashSet merges duplicate contexts, and both Add overloads
 * return this so calls can be chained.
 */
using System.Collections.Generic;
using System.IO;
using CALRIVIO.Parsers;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;

namespace CALRIVIO.UtilityEngine.FileFormats
{
    public class CalrivioParserSelector
    {
        public readonly ReportLogger Log;
        private HashSet<ParserContext> Recognizers;

        public CalrivioParserSelector(ReportLogger log)
        {
            Log = log;
            Recognizers = new HashSet<ParserContext>();
        }

        public CalrivioParserSelector Add(ParserContext rec)
        {
            Recognizers.Add(rec);
            return this;
        }

        public CalrivioParserSelector Add(IEnumerable<ParserContext> rec)
        {
            Recognizers.UnionWith(rec);
            return this;
        }

        public IEnumerable<CalrivioModule> Recognize(Stream data)
        {
            var scratch = new ScratchPad(data);
            // Modules are produced as the caller enumerates, so the stream has to stay open until
            // iteration ends.
            foreach (var rec in Recognizers)
            {
                // Rewinds before each probe so every recognizer reads from the start. This is
                // outside the try, so a stream that cannot seek makes enumeration throw.
                data.Seek(0, SeekOrigin.Begin);
                CalrivioModule? res = null;
                try {
                    if (rec.Recognize(Log, scratch)) res = new CalrivioModule(Log.Level, rec);
                } catch (Exception e) {
                    Log.Warning(nameof(CalrivioParserSelector), $"'{rec}' failed detecting file type", e);
                }
                if (res != null) yield return res;
            }
        }
    }
}
