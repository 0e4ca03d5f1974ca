/*
 * Holds one ELF symbol-table entry: its name, which defaults to empty, and its value, size,
 * binding, type and section index.
 */
using static ElfInspector.ElfStructs.ElfConstants;

namespace ElfInspector.ElfStructs
{
    public class Symbol
    {
        public string Name = "";
        public ulong Value;             // st_value
        public ulong Size;              // st_size
        public ELF32_ST_BIND Bind;
        public ELF32_ST_TYPE Type;
        public ushort Index;            // st_shndx
    }
}
