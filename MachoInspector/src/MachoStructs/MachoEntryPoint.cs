/*
 * Records an entry point both as a file offset and as a virtual address. Each factory takes
 * whichever form the source gives and derives the other through the file's segment mapping.
 */
using MachoInspector.FileTypes;

namespace MachoInspector.MachoStructs
{
    public class MachoEntryPoint
    {
        public readonly MachoFile Macho;
        public readonly MachoEPType Type;
        /// File offset; ulong.MaxValue when the address lies in no segment's file data.
        public readonly ulong Offset;
        /// Virtual address; ulong.MaxValue when the offset lies in no segment.
        public readonly ulong RVA;

        /// <summary>
        /// Private, so every instance comes through a factory that fills in the missing form.
        /// </summary>
        private MachoEntryPoint(MachoFile file, MachoEPType type, ulong offset, ulong rva)
        {
            Macho = file;
            Type = type;
            Offset = offset;
            RVA = rva;
        }

        public static MachoEntryPoint FromOffset(MachoFile file, MachoEPType type, ulong offset)
        {
            // A negative conversion result is treated as unmapped and stored as ulong.MaxValue.
            long rva = file.FileOffsetToRVA(offset);
            return new MachoEntryPoint(file, type, offset, rva < 0 ? ulong.MaxValue : (ulong)rva);
        }

        public static MachoEntryPoint FromRVA(MachoFile file, MachoEPType type, ulong rva)
        {
            long offset = file.RVAToFileOffset(rva);
            return new MachoEntryPoint(file, type, offset < 0 ? ulong.MaxValue : (ulong)offset, rva);
        }

        public override string ToString()
        {
            // Prints only the file offset, so an unmapped offset shows as ffffffffffffffff.
            return $"{Type}: {Offset:x8}";
        }
    }
}
