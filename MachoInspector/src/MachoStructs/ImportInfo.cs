/*
 * Holds one resolved bind: where in a segment the pointer sits, its bind type, its addend and
 * whether it is lazy, plus the imported symbol. Each bind is tied to its Mach-O file.
 */
using MachoInspector.FileTypes;

namespace MachoInspector.MachoStructs
{
    public class ImportInfo
    {
        public readonly MachoFile Macho;
        public readonly SegmentInfo? Seg;
        public readonly ulong SegOffset;
        public readonly byte Type;
        public readonly long Addend;
        public readonly bool Lazy;
        public readonly ImportSymbol? Symbol;

        /// <summary>
        /// Takes the location, type, addend and lazy flag from an interpreter state snapshot; the
        /// library and name come only from the given symbol.
        /// </summary>
        public ImportInfo(MachoFile file, ImportCommand cmd, ImportSymbol? symbol)
            : this(file, cmd.Seg, cmd.SegOffset, cmd.Type, cmd.Addend, cmd.Lazy, symbol)
        {
        }

        public ImportInfo(MachoFile file, SegmentInfo? seg, ulong segOffset, byte type, long addend, bool lazy, ImportSymbol? symbol)
        {
            Macho = file;
            Seg = seg;
            SegOffset = segOffset;
            Type = type;
            Addend = addend;
            Lazy = lazy;
            Symbol = symbol;
        }

        public override string ToString()
        {
            // Prints the symbol as library and name, then the segment name and hex offset, for
            // example __DATA+10; a missing segment leaves the name empty.
            return $"{Symbol} at {Seg?.Name}+{SegOffset:x}";
        }
    }
}
