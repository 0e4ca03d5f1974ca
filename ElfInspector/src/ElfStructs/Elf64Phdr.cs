namespace ElfInspector.ElfStructs
{
    /// A program header widened to the 64-bit layout (32-bit files are read into it too).
    public class Elf64Phdr
    {
        public Elf64_Phdr H;
        public bool IsCorrupted;        // data lies past the end of the file

        public ElfConstants.PT PType { get => (ElfConstants.PT) H.p_type; }
    }
}
