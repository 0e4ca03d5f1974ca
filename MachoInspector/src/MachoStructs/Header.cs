/*
 * Declares packed layouts of the thin and fat Mach-O headers so their bytes map straight onto
 * structs. Header64 embeds the 32-bit header and adds the reserved word, so code that reads the
 * shared fields can go through its Header member for both widths.
 */
using System.Runtime.InteropServices;

namespace MachoInspector.MachoStructs
{
    /// mach_header (mach-o/loader.h), 28 bytes. Read raw, swapped field by field afterwards.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Header
    {
        public uint Magic;
        /// <summary>
        /// The enum fields hold the raw value; unknown CPU or file type numbers still fit because
        /// both enums are uint-based.
        /// </summary>
        public MachoCpuType CpuType;
        public uint CpuSubType;
        public MachoFileType FileType;
        public uint NCmds;
        public uint SizeOfCmds;
        public MachoFlags Flags;
    }

    /// mach_header_64, 32 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Header64
    {
        public Header Header;
        public uint Reserved;
    }

    /// fat_header (mach-o/fat.h), 8 bytes, always big-endian.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FatHeader
    {
        public uint Magic;
        /// <summary>
        /// Number of fat_arch or fat_arch_64 entries that follow this header.
        /// </summary>
        public uint NFatArch;
    }

    /// fat_arch, 20 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FatArchHeader
    {
        public uint cputype;
        public uint cpusubtype;
        /// <summary>
        /// File offset and size of this architecture's image within the fat file.
        /// </summary>
        public uint offset;
        public uint size;
        public uint align;
    }

    /// fat_arch_64, 32 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FatArch64Header
    {
        public uint cputype;
        public uint cpusubtype;
        public ulong offset;
        public ulong size;
        public uint align;
        public uint reserved;
    }
}
