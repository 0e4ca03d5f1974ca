/*
 * Declares the numeric vocabularies of the Mach-O format as enums whose members carry the header
 * files' names. Each underlying type matches the width of the field it decodes: byte for masked
 * section types, nlist types and bind opcodes, ushort for chained pointer formats, and uint for
 * header and command words. Values without a member still round-trip as plain numbers.
 */
namespace MachoInspector.MachoStructs
{
    /// cpu_type_t (mach/machine.h); printed without the CPU_TYPE_ prefix.
    public enum MachoCpuType : uint
    {
        /// <summary>
        /// This is -1 when read as a signed cpu_type_t.
        /// </summary>
        CPU_TYPE_ANY = 0xffffffff,
        CPU_TYPE_VAX = 1,
        CPU_TYPE_MC680x0 = 6,
        CPU_TYPE_I386 = 7,
        /// <summary>
        /// The 64-bit variants set the ABI64 bit 0x01000000 on the base type, so 7 becomes
        /// 0x01000007; ARM64_32 uses 0x02000000 instead.
        /// </summary>
        CPU_TYPE_X86_64 = 0x01000007,
        CPU_TYPE_MC98000 = 10,
        CPU_TYPE_HPPA = 11,
        CPU_TYPE_ARM = 12,
        CPU_TYPE_ARM64 = 0x0100000c,
        CPU_TYPE_ARM64_32 = 0x0200000c,
        CPU_TYPE_MC88000 = 13,
        CPU_TYPE_SPARC = 14,
        CPU_TYPE_I860 = 15,
        CPU_TYPE_POWERPC = 18,
        CPU_TYPE_POWERPC64 = 0x01000012,
    }

    /// mach_header.filetype; printed without the MH_ prefix.
    public enum MachoFileType : uint
    {
        MH_OBJECT = 0x1,
        MH_EXECUTE = 0x2,
        MH_FVMLIB = 0x3,
        MH_CORE = 0x4,
        MH_PRELOAD = 0x5,
        MH_DYLIB = 0x6,
        MH_DYLINKER = 0x7,
        MH_BUNDLE = 0x8,
        MH_DYLIB_STUB = 0x9,
        MH_DSYM = 0xa,
        MH_KEXT_BUNDLE = 0xb,
        MH_FILESET = 0xc,
    }

    /// mach_header.flags without the MH_ prefix. Every member is listed by HasFlag, so none is 0
    /// and none is composite.
    [Flags]
    public enum MachoFlags : uint
    {
        /// <summary>
        /// Example: 0x00200085 prints as NOUNDEFS, DYLDLINK, TWOLEVEL, PIE.
        /// </summary>
        NOUNDEFS = 0x1,
        INCRLINK = 0x2,
        DYLDLINK = 0x4,
        BINDATLOAD = 0x8,
        PREBOUND = 0x10,
        SPLIT_SEGS = 0x20,
        LAZY_INIT = 0x40,
        TWOLEVEL = 0x80,
        FORCE_FLAT = 0x100,
        NOMULTIDEFS = 0x200,
        NOFIXPREBINDING = 0x400,
        PREBINDABLE = 0x800,
        ALLMODSBOUND = 0x1000,
        SUBSECTIONS_VIA_SYMBOLS = 0x2000,
        CANONICAL = 0x4000,
        WEAK_DEFINES = 0x8000,
        BINDS_TO_WEAK = 0x10000,
        ALLOW_STACK_EXECUTION = 0x20000,
        ROOT_SAFE = 0x40000,
        SETUID_SAFE = 0x80000,
        NO_REEXPORTED_DYLIBS = 0x100000,
        PIE = 0x200000,
        DEAD_STRIPPABLE_DYLIB = 0x400000,
        HAS_TLV_DESCRIPTORS = 0x800000,
        NO_HEAP_EXECUTION = 0x1000000,
        APP_EXTENSION_SAFE = 0x2000000,
        NLIST_OUTOFSYNC_WITH_DYLDINFO = 0x4000000,
        SIM_SUPPORT = 0x8000000,
        /// <summary>
        /// Bits 0x10000000 through 0x40000000 have no member, so a value with any of them set
        /// prints as a plain number.
        /// </summary>
        DYLIB_IN_CACHE = 0x80000000,
    }

    /// load_command.cmd (mach-o/loader.h).
    public enum LoadCommandType : uint
    {
        LC_SEGMENT = 0x1,
        LC_SYMTAB = 0x2,
        LC_SYMSEG = 0x3,
        LC_THREAD = 0x4,
        LC_UNIXTHREAD = 0x5,
        LC_LOADFVMLIB = 0x6,
        LC_IDFVMLIB = 0x7,
        LC_IDENT = 0x8,
        LC_FVMFILE = 0x9,
        LC_PREPAGE = 0xa,
        LC_DYSYMTAB = 0xb,
        LC_LOAD_DYLIB = 0xc,
        LC_ID_DYLIB = 0xd,
        LC_LOAD_DYLINKER = 0xe,
        LC_ID_DYLINKER = 0xf,
        LC_PREBOUND_DYLIB = 0x10,
        LC_ROUTINES = 0x11,
        LC_SUB_FRAMEWORK = 0x12,
        LC_SUB_UMBRELLA = 0x13,
        LC_SUB_CLIENT = 0x14,
        LC_SUB_LIBRARY = 0x15,
        LC_TWOLEVEL_HINTS = 0x16,
        LC_PREBIND_CKSUM = 0x17,
        /// <summary>
        /// Members with 0x80000000 set carry LC_REQ_DYLD; for example, LC_MAIN is 0x28 with that
        /// bit added.
        /// </summary>
        LC_LOAD_WEAK_DYLIB = 0x80000018,
        LC_SEGMENT_64 = 0x19,
        LC_ROUTINES_64 = 0x1a,
        LC_UUID = 0x1b,
        LC_RPATH = 0x8000001c,
        LC_CODE_SIGNATURE = 0x1d,
        LC_SEGMENT_SPLIT_INFO = 0x1e,
        LC_REEXPORT_DYLIB = 0x8000001f,
        LC_LAZY_LOAD_DYLIB = 0x20,
        LC_ENCRYPTION_INFO = 0x21,
        LC_DYLD_INFO = 0x22,
        LC_DYLD_INFO_ONLY = 0x80000022,
        LC_LOAD_UPWARD_DYLIB = 0x80000023,
        LC_VERSION_MIN_MACOSX = 0x24,
        LC_VERSION_MIN_IPHONEOS = 0x25,
        LC_FUNCTION_STARTS = 0x26,
        LC_DYLD_ENVIRONMENT = 0x27,
        LC_MAIN = 0x80000028,
        LC_DATA_IN_CODE = 0x29,
        LC_SOURCE_VERSION = 0x2a,
        LC_DYLIB_CODE_SIGN_DRS = 0x2b,
        LC_ENCRYPTION_INFO_64 = 0x2c,
        LC_LINKER_OPTION = 0x2d,
        LC_LINKER_OPTIMIZATION_HINT = 0x2e,
        LC_VERSION_MIN_TVOS = 0x2f,
        LC_VERSION_MIN_WATCHOS = 0x30,
        LC_NOTE = 0x31,
        LC_BUILD_VERSION = 0x32,
        LC_DYLD_EXPORTS_TRIE = 0x80000033,
        LC_DYLD_CHAINED_FIXUPS = 0x80000034,
        LC_FILESET_ENTRY = 0x80000035,
        LC_ATOM_INFO = 0x36,
    }

    /// section.flags & SECTION_TYPE.
    public enum SectionType : byte
    {
        /// <summary>
        /// The values are the low byte of section flags; 0x1, 0xc and 0x12 are the zero-fill kinds
        /// that SectionInfo.IsZeroFill tests.
        /// </summary>
        S_REGULAR = 0x0,
        S_ZEROFILL = 0x1,
        S_CSTRING_LITERALS = 0x2,
        S_4BYTE_LITERALS = 0x3,
        S_8BYTE_LITERALS = 0x4,
        S_LITERAL_POINTERS = 0x5,
        S_NON_LAZY_SYMBOL_POINTERS = 0x6,
        S_LAZY_SYMBOL_POINTERS = 0x7,
        S_SYMBOL_STUBS = 0x8,
        S_MOD_INIT_FUNC_POINTERS = 0x9,
        S_MOD_TERM_FUNC_POINTERS = 0xa,
        S_COALESCED = 0xb,
        S_GB_ZEROFILL = 0xc,
        S_INTERPOSING = 0xd,
        S_16BYTE_LITERALS = 0xe,
        S_DTRACE_DOF = 0xf,
        S_LAZY_DYLIB_SYMBOL_POINTERS = 0x10,
        S_THREAD_LOCAL_REGULAR = 0x11,
        S_THREAD_LOCAL_ZEROFILL = 0x12,
        S_THREAD_LOCAL_VARIABLES = 0x13,
        S_THREAD_LOCAL_VARIABLE_POINTERS = 0x14,
        S_THREAD_LOCAL_INIT_FUNCTION_POINTERS = 0x15,
        S_INIT_FUNC_OFFSETS = 0x16,
    }

    /// n_type & N_TYPE (mach-o/nlist.h).
    public enum NListType : byte
    {
        /// <summary>
        /// Decodes n_type masked with 0x0e. N_SECT means NSect names the defining section, and
        /// N_UNDF means the symbol is undefined in this image.
        /// </summary>
        N_UNDF = 0x0,
        N_ABS = 0x2,
        N_INDR = 0xa,
        N_PBUD = 0xc,
        N_SECT = 0xe,
    }

    /// BIND_OPCODE_* (mach-o/loader.h).
    public enum BindOpcode : byte
    {
        /// <summary>
        /// Opcodes sit in the high nibble, and the low nibble, taken with BIND_IMMEDIATE_MASK, is
        /// the immediate operand; for example, 0x12 is SET_DYLIB_ORDINAL_IMM with ordinal 2.
        /// </summary>
        DONE = 0x00,
        SET_DYLIB_ORDINAL_IMM = 0x10,
        SET_DYLIB_ORDINAL_ULEB = 0x20,
        /// <summary>
        /// A nonzero immediate is sign-extended with the opcode mask, so 0x3F gives 0xFF, which is
        /// -1 as a signed byte.
        /// </summary>
        SET_DYLIB_SPECIAL_IMM = 0x30,
        SET_SYMBOL_TRAILING_FLAGS_IMM = 0x40,
        SET_TYPE_IMM = 0x50,
        SET_ADDEND_SLEB = 0x60,
        SET_SEGMENT_AND_OFFSET_ULEB = 0x70,
        ADD_ADDR_ULEB = 0x80,
        DO_BIND = 0x90,
        DO_BIND_ADD_ADDR_ULEB = 0xA0,
        /// <summary>
        /// After binding, advances the address by the immediate times the pointer size.
        /// </summary>
        DO_BIND_ADD_ADDR_IMM_SCALED = 0xB0,
        DO_BIND_ULEB_TIMES_SKIPPING_ULEB = 0xC0,
        THREADED = 0xD0,
    }

    /// DYLD_CHAINED_PTR_* (mach-o/fixup-chains.h).
    public enum DyldChainedPtrType : ushort
    {
        /// <summary>
        /// Values found in DyldChainedStartsInSegment.pointer_format.
        /// </summary>
        ARM64E = 1,
        X64 = 2,
        X32 = 3,
        X32_CACHE = 4,
        X32_FIRMWARE = 5,
        X64_OFFSET = 6,
        ARM64E_KERNEL = 7,
        X64_KERNEL_CACHE = 8,
        ARM64E_USERLAND = 9,
        ARM64E_FIRMWARE = 10,
        X86_64_KERNEL_CACHE = 11,
        ARM64E_USERLAND24 = 12,
    }

    /// <summary>
    /// Kinds of entry point: the direct start address, or an initialiser or terminator function
    /// pointer.
    /// </summary>
    public enum MachoEPType
    {
        DIRECT,
        INIT_FUNC,
        FINI_FUNC,
    }
}
