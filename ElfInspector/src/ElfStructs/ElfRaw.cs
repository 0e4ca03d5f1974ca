/*
 * Declares the ELF file records as fixed-layout structs whose marshalled sizes equal the on-disk
 * sizes that ElfConstants.Check tests. The 32-bit and 64-bit versions of a record differ in width
 * and, for program headers and symbols, in field order, so one layout cannot be read as the other.
 * Each struct reports its own size through Marshal.SizeOf, and ElfParser uses those sizes to bound
 * its first reads.
 */
using System.Runtime.InteropServices;

namespace ElfInspector.ElfStructs
{
    // Raw records in the gABI layout. ElfFile reads them in host order and swaps field by field.

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct Elf_Ident
    {
        public byte EI_MAG0;
        public byte EI_MAG1;
        public byte EI_MAG2;
        public byte EI_MAG3;
        public byte EI_CLASS;
        public byte EI_DATA;
        public byte EI_VERSION;
        public byte EI_OSABI;
        public byte EI_ABIVERSION;
        /// <summary>
        /// Seven pad bytes bring the identification to 16; a fixed buffer needs the unsafe modifier
        /// on the struct.
        /// </summary>
        public fixed byte EI_PAD[7];

        public static int SizeOf() => Marshal.SizeOf<Elf_Ident>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf32_Ehdr
    {
        /// <summary>
        /// Both headers start with the same 16 ident bytes, so ElfParser can read the class and
        /// data bytes before it knows the width.
        /// </summary>
        public Elf_Ident e_ident;
        public ushort e_type;
        public ushort e_machine;
        public uint e_version;
        /// <summary>
        /// From e_entry to e_shoff the 32-bit header uses 4-byte fields; the 64-bit one widens them
        /// to 8, which takes the header from 52 to 64 bytes.
        /// </summary>
        public uint e_entry;
        public uint e_phoff;
        public uint e_shoff;
        public uint e_flags;
        public ushort e_ehsize;
        public ushort e_phentsize;
        public ushort e_phnum;
        public ushort e_shentsize;
        public ushort e_shnum;
        public ushort e_shstrndx;

        public static int SizeOf() => Marshal.SizeOf<Elf32_Ehdr>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf64_Ehdr
    {
        public Elf_Ident e_ident;
        public ushort e_type;
        public ushort e_machine;
        public uint e_version;
        public ulong e_entry;
        public ulong e_phoff;
        public ulong e_shoff;
        public uint e_flags;
        public ushort e_ehsize;
        public ushort e_phentsize;
        public ushort e_phnum;
        public ushort e_shentsize;
        public ushort e_shnum;
        public ushort e_shstrndx;

        public static int SizeOf() => Marshal.SizeOf<Elf64_Ehdr>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf32_Phdr
    {
        public uint p_type;
        public uint p_offset;
        public uint p_vaddr;
        public uint p_paddr;
        public uint p_filesz;
        public uint p_memsz;
        public uint p_flags;
        public uint p_align;

        public static int SizeOf() => Marshal.SizeOf<Elf32_Phdr>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf64_Phdr
    {
        public uint p_type;
        /// <summary>
        /// In the 64-bit header p_flags moves up beside p_type, so the six 8-byte fields start at
        /// offset 8: 4 + 4 + 6 × 8 = 56.
        /// </summary>
        public uint p_flags;
        public ulong p_offset;
        public ulong p_vaddr;
        public ulong p_paddr;
        public ulong p_filesz;
        public ulong p_memsz;
        public ulong p_align;

        public static int SizeOf() => Marshal.SizeOf<Elf64_Phdr>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf32_Shdr
    {
        public uint sh_name;
        public uint sh_type;
        public uint sh_flags;
        public uint sh_addr;
        public uint sh_offset;
        public uint sh_size;
        public uint sh_link;
        public uint sh_info;
        public uint sh_addralign;
        public uint sh_entsize;

        public static int SizeOf() => Marshal.SizeOf<Elf32_Shdr>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf64_Shdr
    {
        public uint sh_name;
        public uint sh_type;
        /// <summary>
        /// Six fields widen to 8 bytes, while sh_name, sh_type, sh_link and sh_info stay 4: 4 × 4 +
        /// 6 × 8 = 64, against 10 × 4 = 40 for 32-bit.
        /// </summary>
        public ulong sh_flags;
        public ulong sh_addr;
        public ulong sh_offset;
        public ulong sh_size;
        public uint sh_link;
        public uint sh_info;
        public ulong sh_addralign;
        public ulong sh_entsize;

        public static int SizeOf() => Marshal.SizeOf<Elf64_Shdr>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf32_Sym
    {
        /// <summary>
        /// The 32-bit symbol puts value and size before st_info: 4 + 4 + 4 + 1 + 1 + 2 = 16 bytes.
        /// </summary>
        public uint st_name;
        public uint st_value;
        public uint st_size;
        public byte st_info;
        public byte st_other;
        public ushort st_shndx;

        public static int SizeOf() => Marshal.SizeOf<Elf32_Sym>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf64_Sym
    {
        public uint st_name;
        /// <summary>
        /// The 64-bit symbol moves st_info, st_other and st_shndx up to follow st_name, so the
        /// 8-byte value and size start at offset 8: 4 + 1 + 1 + 2 + 8 + 8 = 24.
        /// </summary>
        public byte st_info;
        public byte st_other;
        public ushort st_shndx;
        public ulong st_value;
        public ulong st_size;

        public static int SizeOf() => Marshal.SizeOf<Elf64_Sym>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf32_Dyn
    {
        /// <summary>
        /// d_tag is signed in both widths and widens into the long-based DT enum.
        /// </summary>
        public int d_tag;
        public uint d_un_val_ptr;       // d_val / d_ptr

        public static int SizeOf() => Marshal.SizeOf<Elf32_Dyn>();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Elf64_Dyn
    {
        public long d_tag;
        public ulong d_un_val_ptr;      // d_val / d_ptr

        public static int SizeOf() => Marshal.SizeOf<Elf64_Dyn>();
    }
}
