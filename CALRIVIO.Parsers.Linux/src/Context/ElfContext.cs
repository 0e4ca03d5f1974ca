/*
 * Detects ELF input: Recognize accepts data whose first four header bytes are the ELF magic 0x7F
 * 'E' 'L' 'F', after which CreateParser supplies a CalrivioElfParser with the given logger.
 */
using ElfInspector;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Linux.Localization;
using CALRIVIO.Parsers.Logging;

namespace CALRIVIO.Parsers.Linux.Context;

public class ElfContext : ParserContext
{
    private const byte _0x7F = 0x7f;
    private const byte _E = 0x45;
    private const byte _L = 0x4c;
    private const byte _F = 0x46;
    public override string Name => "Elf Info";

    public ElfContext(ICalrivioLogger log) : base(log)
    {
    }

    public override AbstractParser CreateParser(ICalrivioLogger log)
    {
        return new CalrivioElfParser(log);
    }

    public override bool Recognize(ICalrivioLogger log, ScratchPad data)
    {
        var header = data.GetHeader(4);
        // The length test runs first and && stops there, so a header under four bytes returns
        // false without being indexed.
        if (header.Length >= 4
            && header[0] == _0x7F
            && header[1] == _E
            && header[2] == _L
            && header[3] == _F)
        {
            return true;
        }
        return false;
    }
}
