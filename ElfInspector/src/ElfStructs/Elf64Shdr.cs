namespace ElfInspector.ElfStructs
{
    /// A section header widened to the 64-bit layout (32-bit files are read into it too).
    public class Elf64Shdr
    {
        public Elf64_Shdr H;
        public string? Name;            // from .shstrtab; null when it can't be read
        public bool IsCorrupted;        // data lies past the end of the file

        public ElfConstants.SHT SHType { get => (ElfConstants.SHT) H.sh_type; }
    }
}
