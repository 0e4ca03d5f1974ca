/*
 * Recognizes Mach-O input from its first four bytes and supplies a CalrivioMachoParser for it.
 */
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Context;
using System.Security.Cryptography;
using CALRIVIO.Parsers.Osx.Localization;
using MachoInspector;

namespace CALRIVIO.Parsers.Osx.Context
{
    public class MachoContext : ParserContext
    {
        public override string Name => "Macho Info";

        public MachoContext(ICalrivioLogger log) : base(log)
        {
        }

        public override AbstractParser CreateParser(ICalrivioLogger log)
        {
            return new CalrivioMachoParser(log);
        }

        public override bool Recognize(ICalrivioLogger log, ScratchPad data)
        {
            var header = data.GetHeader(4);
            if(header.Length >= 4)
            {
                // The four bytes are read in the host's byte order, and MachoParser.IsMachO
                // decides whether the value is a Mach-O magic. Input shorter than four bytes is
                // rejected.
                var magic = BitConverter.ToUInt32(header);
                if(MachoParser.IsMachO(magic))
                {
                    return true;
                }
            }   
            
            return false;
        }
    }
}
