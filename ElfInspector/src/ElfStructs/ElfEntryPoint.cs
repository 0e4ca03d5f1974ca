using static ElfInspector.ElfStructs.ElfConstants;

namespace ElfInspector.ElfStructs
{
    public class ElfEntryPoint
    {
        public ulong Addr;              // virtual address
        public long Offs;               // file offset, -1 when outside the file
        public ElfEPType Type;
        public bool HaveReloc;          // value came through relocations
    }
}
