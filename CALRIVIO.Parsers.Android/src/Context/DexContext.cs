/*
 * Identifies DEX input by its four-byte magic 'd','e','x',0x0A and creates a CalrivioDexParser for
 * it; input shorter than four bytes is rejected.
 */
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;

namespace CALRIVIO.Parsers.Android.Context;


public class DexContext : ParserContext
{
    public override string Name => "Dex Info";

    // --- --- ---

    public DexContext(ICalrivioLogger log) : base(log)
    {
    }

    public override AbstractParser CreateParser(ICalrivioLogger log)
    {
        return new CalrivioDexParser(log);
    }

    public override bool Recognize(ICalrivioLogger log, ScratchPad data)
    {
        var magic = data.GetHeader(4);
        return !(magic.Length < 4 || magic[0] != 'd' || magic[1] != 'e' || magic[2] != 'x' || magic[3] != 0x0A);
    }
}
