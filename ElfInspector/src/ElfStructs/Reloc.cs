namespace ElfInspector.ElfStructs
{
    /// A REL or RELA entry (Addend is 0 for REL).
    public class Reloc
    {
        public ulong Address;           // r_offset
        public ulong Addend;            // r_addend
        public uint RelocType;          // machine-specific type from r_info
        public Symbol? Symbol;          // from r_info, null when out of range
    }
}
