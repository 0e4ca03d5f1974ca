using System.IO;
using ElfInspector.ElfStructs;
using ParsersStub;

namespace ElfInspector
{
    /// Detects ELF files by e_ident: magic, class (32/64-bit) and data (byte order); anything else,
    /// or a file shorter than its ELF header, yields null.
    public class ElfParser : FormatParser
    {
        public new ElfFile? LoadFromStream(Stream file, bool leaveOpen)
        {
            return base.LoadFromStream(file, leaveOpen) as ElfFile;
        }

        protected override ElfFile? TryLoad(BinaryReader reader, bool leaveOpen)
        {
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            var ident = reader.ReadBytes(Elf_Ident.SizeOf());
            // ElfFile reads its header from the current position
            reader.BaseStream.Seek(0, SeekOrigin.Begin);

            if (ident.Length != Elf_Ident.SizeOf() || ident[0] != 0x7F || ident[1] != 'E' || ident[2] != 'L' || ident[3] != 'F')
                return null;

            var eiClass = ident[4];     // 1: ELFCLASS32, 2: ELFCLASS64
            var eiData = ident[5];      // 1: ELFDATA2LSB, 2: ELFDATA2MSB
            if ((eiClass != 1 && eiClass != 2) || (eiData != 1 && eiData != 2))
                return null;

            var is64 = eiClass == 2;
            if (reader.BaseStream.Length < (is64 ? Elf64_Ehdr.SizeOf() : Elf32_Ehdr.SizeOf()))
                return null;

            return new ElfFile(reader.BaseStream, eiData == 2, is64, leaveOpen);
        }
    }
}
