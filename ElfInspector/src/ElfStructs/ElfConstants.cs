/*
 * Gathers the ELF enums that raw header fields are cast into, plus a size self-test for the raw
 * records. Each enum's underlying type matches the width of the field it decodes: ushort for
 * e_type and e_machine, byte for EI_OSABI and the st_info parts, uint for sh_type and p_type, and
 * long for the 64-bit d_tag. A raw value therefore converts with a plain cast, as Elf64Shdr.SHType
 * and Elf64Phdr.PType do. Check throws when a record's marshalled size is off, since reading byte
 * for byte would then misplace every later field.
 */
using System;

namespace ElfInspector.ElfStructs
{
    /// Standard ELF constants (gABI, processor psABIs). The report prints the names of Machine, EType,
    /// OSABI, SHT, PT and the symbol enums, so those hold the standard sets; no two names share a value,
    /// as Enum.ToString() would pick either one.
    public static class ElfConstants
    {
        /// Self-test: the raw structures must have their standard sizes, as ElfFile reads them byte for byte.
        public static void Check()
        {
            // Pack = 1 keeps each size the plain sum of its field widths. For example, Elf32_Ehdr
            // is 16 ident bytes + 2 + 2 + 4 + 4 × 4 + 6 × 2 = 52.
            if (Elf_Ident.SizeOf() != 16 ||
                Elf32_Ehdr.SizeOf() != 52 || Elf64_Ehdr.SizeOf() != 64 ||
                Elf32_Phdr.SizeOf() != 32 || Elf64_Phdr.SizeOf() != 56 ||
                Elf32_Shdr.SizeOf() != 40 || Elf64_Shdr.SizeOf() != 64 ||
                Elf32_Sym.SizeOf() != 16 || Elf64_Sym.SizeOf() != 24 ||
                Elf32_Dyn.SizeOf() != 8 || Elf64_Dyn.SizeOf() != 16)
                throw new InvalidOperationException("ELF structures differ from their standard sizes");
        }

        /// <summary>
        /// e_type values; Enum.ToString on a value not listed here, such as an OS-specific type,
        /// gives the number itself.
        /// </summary>
        public enum EType : ushort
        {
            ET_NONE = 0,
            ET_REL = 1,
            ET_EXEC = 2,
            ET_DYN = 3,
            ET_CORE = 4
        }

        /// <summary>
        /// e_machine values; numbers between the listed ones print as plain digits.
        /// </summary>
        public enum Machine : ushort
        {
            EM_NONE = 0,
            EM_M32 = 1,
            EM_SPARC = 2,
            EM_386 = 3,
            EM_68K = 4,
            EM_88K = 5,
            EM_486 = 6,
            EM_860 = 7,
            EM_MIPS = 8,
            EM_S370 = 9,
            EM_MIPS_RS3_LE = 10,
            EM_PARISC = 15,
            EM_SPARC32PLUS = 18,
            EM_PPC = 20,
            EM_PPC64 = 21,
            EM_S390 = 22,
            EM_ARM = 40,
            EM_SH = 42,
            EM_SPARCV9 = 43,
            EM_IA_64 = 50,
            EM_X86_64 = 62,
            EM_AVR = 83,
            EM_XTENSA = 94,
            EM_AARCH64 = 183,
            EM_RISCV = 243,
            EM_BPF = 247,
            EM_LOONGARCH = 258
        }

        /// <summary>
        /// byte to match EI_OSABI, the one-byte field at e_ident[7].
        /// </summary>
        public enum OSABI : byte
        {
            ELFOSABI_NONE = 0,
            ELFOSABI_HPUX = 1,
            ELFOSABI_NETBSD = 2,
            ELFOSABI_GNU = 3,
            ELFOSABI_SOLARIS = 6,
            ELFOSABI_AIX = 7,
            ELFOSABI_IRIX = 8,
            ELFOSABI_FREEBSD = 9,
            ELFOSABI_TRU64 = 10,
            ELFOSABI_MODESTO = 11,
            ELFOSABI_OPENBSD = 12,
            ELFOSABI_ARM_AEABI = 64,
            ELFOSABI_ARM = 97,
            ELFOSABI_STANDALONE = 255
        }

        /// <summary>
        /// 0x6ffffff5 to 0x6fffffff lie in the OS-specific range, and 0x70000001 upward in the
        /// processor-specific range. SHT_ARM_EXIDX shares 0x70000001 with PT_ARM_EXIDX, but they
        /// sit in different enums, so their names don't clash.
        /// </summary>
        public enum SHT : uint
        {
            SHT_NULL = 0,
            SHT_PROGBITS = 1,
            SHT_SYMTAB = 2,
            SHT_STRTAB = 3,
            SHT_RELA = 4,
            SHT_HASH = 5,
            SHT_DYNAMIC = 6,
            SHT_NOTE = 7,
            SHT_NOBITS = 8,
            SHT_REL = 9,
            SHT_SHLIB = 10,
            SHT_DYNSYM = 11,
            SHT_INIT_ARRAY = 14,
            SHT_FINI_ARRAY = 15,
            SHT_PREINIT_ARRAY = 16,
            SHT_GROUP = 17,
            SHT_SYMTAB_SHNDX = 18,
            SHT_RELR = 19,
            SHT_GNU_ATTRIBUTES = 0x6ffffff5,
            SHT_GNU_HASH = 0x6ffffff6,
            SHT_GNU_LIBLIST = 0x6ffffff7,
            SHT_CHECKSUM = 0x6ffffff8,
            SHT_SUNW_move = 0x6ffffffa,
            SHT_SUNW_COMDAT = 0x6ffffffb,
            SHT_SUNW_syminfo = 0x6ffffffc,
            SHT_GNU_verdef = 0x6ffffffd,
            SHT_GNU_verneed = 0x6ffffffe,
            SHT_GNU_versym = 0x6fffffff,
            SHT_ARM_EXIDX = 0x70000001,
            SHT_ARM_PREEMPTMAP = 0x70000002,
            SHT_ARM_ATTRIBUTES = 0x70000003
        }

        /// <summary>
        /// p_type values; PType in Elf64Phdr casts the raw field straight to this type.
        /// </summary>
        public enum PT : uint
        {
            PT_NULL = 0,
            PT_LOAD = 1,
            PT_DYNAMIC = 2,
            PT_INTERP = 3,
            PT_NOTE = 4,
            PT_SHLIB = 5,
            PT_PHDR = 6,
            PT_TLS = 7,
            PT_GNU_EH_FRAME = 0x6474e550,
            PT_GNU_STACK = 0x6474e551,
            PT_GNU_RELRO = 0x6474e552,
            PT_GNU_PROPERTY = 0x6474e553,
            PT_SUNWBSS = 0x6ffffffa,
            PT_SUNWSTACK = 0x6ffffffb,
            PT_ARM_EXIDX = 0x70000001
        }

        /// <summary>
        /// long matches Elf64_Dyn.d_tag; a 32-bit int d_tag widens into it with its sign kept.
        /// </summary>
        public enum DT : long
        {
            DT_NULL = 0,
            DT_NEEDED = 1,
            DT_PLTRELSZ = 2,
            DT_HASH = 4,
            DT_STRTAB = 5,
            DT_SYMTAB = 6,
            DT_RELA = 7,
            DT_RELASZ = 8,
            DT_RELAENT = 9,
            DT_STRSZ = 10,
            DT_INIT = 12,
            DT_FINI = 13,
            DT_SONAME = 14,
            DT_REL = 17,
            DT_RELSZ = 18,
            DT_RELENT = 19,
            DT_PLTREL = 20,
            DT_JMPREL = 23,
            DT_INIT_ARRAY = 25,
            DT_FINI_ARRAY = 26,
            DT_INIT_ARRAYSZ = 27,
            DT_FINI_ARRAYSZ = 28,
            DT_GNU_HASH = 0x6ffffef5
        }

        /// Where an entry point comes from (project-defined; the report prints the name less ELF_EPT_).
        public enum ElfEPType
        {
            /// <summary>
            /// As the first member, this e_entry case is default(ElfEPType).
            /// </summary>
            ELF_EPT_DIRECT,         // e_entry
            ELF_EPT_INIT,           // DT_INIT
            ELF_EPT_FINI,           // DT_FINI
            ELF_EPT_INIT_ARRAY,     // DT_INIT_ARRAY item
            ELF_EPT_FINI_ARRAY      // DT_FINI_ARRAY item
        }

        /// i386 relocation types; the x86-64 ones used by ElfFile have the same values
        /// (R_X86_64_64 1, _PC32 2, _GLOB_DAT 6, _JUMP_SLOT 7, _RELATIVE 8).
        public enum RelocType : uint
        {
            R_386_NONE = 0,
            R_386_32 = 1,
            R_386_PC32 = 2,
            R_386_GLOB_DAT = 6,
            R_386_JMP_SLOT = 7,
            R_386_RELATIVE = 8
        }

        public enum RelocType_AARCH64 : uint
        {
            R_AARCH64_NONE = 0,
            /// <summary>
            /// AArch64 dynamic relocation codes sit at 1025 and up; only NONE shares a number with
            /// the i386 set.
            /// </summary>
            R_AARCH64_GLOB_DAT = 1025,
            R_AARCH64_JUMP_SLOT = 1026,
            R_AARCH64_RELATIVE = 1027
        }

        /// st_info >> 4
        public enum ELF32_ST_BIND : byte
        {
            /// <summary>
            /// Worked example: st_info 0x12 gives bind 0x12 &gt;&gt; 4 = 1 (STB_GLOBAL) and type
            /// 0x12 &amp; 0xF = 2 (STT_FUNC).
            /// </summary>
            STB_LOCAL = 0,
            STB_GLOBAL = 1,
            STB_WEAK = 2,
            /// <summary>
            /// 10 is the first OS-specific number in both the bind and the type fields.
            /// </summary>
            STB_GNU_UNIQUE = 10
        }

        /// st_info & 0xF
        public enum ELF32_ST_TYPE : byte
        {
            STT_NOTYPE = 0,
            STT_OBJECT = 1,
            STT_FUNC = 2,
            STT_SECTION = 3,
            STT_FILE = 4,
            STT_COMMON = 5,
            STT_TLS = 6,
            STT_GNU_IFUNC = 10
        }
    }
}
