/*
 * Declares packed, byte-for-byte layouts of the Mach-O load commands that this reader maps from
 * file bytes. Each command struct begins with the common LoadCommand header, so the type and size
 * can be read first and the full struct afterwards. Segment and section names sit in fixed 16-byte
 * buffers, which the Get methods copy out to arrays. Section records follow their segment command
 * directly, NSects of them.
 */
using System.Runtime.InteropServices;

namespace MachoInspector.MachoStructs
{
    /// load_command (mach-o/loader.h), 8 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LoadCommand
    {
        /// <summary>
        /// Stored as the enum so unknown command numbers survive as plain values; the high bit
        /// 0x80000000 marks LC_REQ_DYLD commands.
        /// </summary>
        public LoadCommandType Cmd;
        /// <summary>
        /// Total size, including this header and any trailing data such as names or section
        /// records; the next command begins CmdSize bytes after this one.
        /// </summary>
        public uint CmdSize;
    }

    /// segment_command, 56 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct Segment
    {
        public LoadCommand Command;
        /// <summary>
        /// When a name fills all 16 bytes it has no terminating NUL.
        /// </summary>
        public fixed byte SegName[16];
        public uint VmAddr;
        public uint VmSize;
        public uint FileOff;
        public uint FileSize;
        public uint MaxProt;
        public uint InitProt;
        /// <summary>
        /// Count of section records that follow this command within CmdSize.
        /// </summary>
        public uint NSects;
        public uint Flags;

        /// <summary>
        /// The fixed statement is required to take the buffer's address; the copy keeps all 16
        /// bytes, including the padding after the name.
        /// </summary>
        public byte[] GetSegName()
        {
            fixed (byte* p = SegName)
                return new ReadOnlySpan<byte>(p, 16).ToArray();
        }
    }

    /// segment_command_64, 72 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct Segment64
    {
        public LoadCommand Command;
        public fixed byte SegName[16];
        public ulong VmAddr;
        public ulong VmSize;
        public ulong FileOff;
        public ulong FileSize;
        public uint MaxProt;
        public uint InitProt;
        public uint NSects;
        public uint Flags;

        public byte[] GetSegName()
        {
            fixed (byte* p = SegName)
                return new ReadOnlySpan<byte>(p, 16).ToArray();
        }
    }

    /// section, 68 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct Section
    {
        public fixed byte SectName[16];
        public fixed byte SegName[16];
        /// <summary>
        /// The 32-bit address and size are widened to ulong when copied into SectionInfo.
        /// </summary>
        public uint Addr;
        public uint Size;
        public uint Offset;
        public uint Align;
        public uint RelOff;
        public uint NReloc;
        /// <summary>
        /// The low byte holds the section type and the upper bits hold attributes; SECTION_TYPE
        /// separates them.
        /// </summary>
        public uint Flags;
        /// <summary>
        /// Its meaning depends on the section type; for symbol pointer and stub sections it is the
        /// starting index into the indirect symbol table.
        /// </summary>
        public uint Reserved1;
        public uint Reserved2;

        public byte[] GetSectName()
        {
            fixed (byte* p = SectName)
                return new ReadOnlySpan<byte>(p, 16).ToArray();
        }
    }

    /// section_64, 80 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct Section64
    {
        public fixed byte SectName[16];
        public fixed byte SegName[16];
        public ulong Addr;
        public ulong Size;
        /// <summary>
        /// The file offset stays 32 bits even in the 64-bit form.
        /// </summary>
        public uint Offset;
        public uint Align;
        public uint RelOff;
        public uint NReloc;
        public uint Flags;
        public uint Reserved1;
        public uint Reserved2;
        public uint Reserved3;

        public byte[] GetSectName()
        {
            fixed (byte* p = SectName)
                return new ReadOnlySpan<byte>(p, 16).ToArray();
        }
    }

    /// thread_command with its first flavor and count, 16 bytes; the state follows.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ThreadCommand
    {
        public LoadCommand Command;
        /// <summary>
        /// Count is the number of 32-bit words of register state that follow this struct.
        /// </summary>
        public uint Flavor;
        public uint Count;
    }

    /// entry_point_command (LC_MAIN), 24 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EntryPointCommand
    {
        public LoadCommand Command;
        /// <summary>
        /// EntryOff is the file offset of main, not a virtual address.
        /// </summary>
        public ulong EntryOff;
        public ulong StackSize;
    }

    /// dysymtab_command, 80 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DySymTabCommand
    {
        public LoadCommand Command;
        public uint ilocalsym;
        public uint nlocalsym;
        public uint iextdefsym;
        public uint nextdefsym;
        public uint iundefsym;
        public uint nundefsym;
        public uint tocoff;
        public uint ntoc;
        public uint modtaboff;
        public uint nmodtab;
        public uint extrefsymoff;
        public uint nextrefsyms;
        /// <summary>
        /// File offset of a uint32 array of symbol-table indices, nindirectsyms entries long.
        /// </summary>
        public uint indirectsymoff;
        public uint nindirectsyms;
        public uint extreloff;
        public uint nextrel;
        public uint locreloff;
        public uint nlocrel;
    }

    /// dyld_info_command (LC_DYLD_INFO, LC_DYLD_INFO_ONLY), 48 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DyldInfoCommand
    {
        public LoadCommand Command;
        /// <summary>
        /// Each off/size pair is the file offset and byte length of an opcode stream or the export
        /// trie in __LINKEDIT; a size of 0 means there is none.
        /// </summary>
        public uint rebase_off;
        public uint rebase_size;
        public uint bind_off;
        public uint bind_size;
        public uint weak_bind_off;
        public uint weak_bind_size;
        public uint lazy_bind_off;
        public uint lazy_bind_size;
        public uint export_off;
        public uint export_size;
    }

    /// linkedit_data_command, 16 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LinkeditDataCommand
    {
        public LoadCommand Command;
        /// <summary>
        /// File offset and byte length of the command's data; for LC_DYLD_CHAINED_FIXUPS that data
        /// begins with DyldChainedFixupsHeader.
        /// </summary>
        public uint DataOff;
        public uint DataSize;
    }

    /// dylib_command, 24 bytes; the name follows at NameOffs from the command start.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DylibCommand
    {
        public LoadCommand Command;
        /// <summary>
        /// Measured from the start of this command, not from the end of the struct, as DylibInfo
        /// reads it.
        /// </summary>
        public uint NameOffs;
        public uint Timestamp;
        /// <summary>
        /// Versions pack X.Y.Z as 16.8.8 bits; for example, 0x00010203 is 1.2.3.
        /// </summary>
        public uint CurrentVersion;
        public uint CompatibilityVersion;
    }

    /// symtab_command, 24 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SymtabCommand
    {
        public LoadCommand Command;
        /// <summary>
        /// SymsOff points to NSyms nlist or nlist_64 entries; StrOff and StrSize give the string
        /// table that their NStrx values index into.
        /// </summary>
        public uint SymsOff;
        public uint NSyms;
        public uint StrOff;
        public uint StrSize;
    }
}
