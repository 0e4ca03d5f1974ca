/*
 * Declares packed, sequential layouts of the chained-fixups header and its starts tables, so raw
 * bytes from the fixups data can be mapped onto them directly. The variable-length arrays are left
 * out and must be read after each struct.
 */
using System.Runtime.InteropServices;

namespace MachoInspector.MachoStructs
{
    /// dyld_chained_fixups_header (mach-o/fixup-chains.h), 28 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DyldChainedFixupsHeader
    {
        public uint fixups_version;
        public uint starts_offset;
        public uint imports_offset;
        public uint symbols_offset;
        /// <summary>
        /// Number of import entries at imports_offset; their layout is set by imports_format.
        /// </summary>
        public uint imports_count;
        public uint imports_format;
        public uint symbols_format;
    }

    /// dyld_chained_starts_in_image without seg_info_offset[], 4 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DyldChainedStartsInImage
    {
        public uint seg_count;
    }

    /// dyld_chained_starts_in_segment without page_start[], 22 bytes: page_start[] follows directly.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DyldChainedStartsInSegment
    {
        /// <summary>
        /// page_start value that marks a page with no fixup chain.
        /// </summary>
        public const ushort DYLD_CHAINED_PTR_START_NONE = 0xFFFF;

        public uint size;
        public ushort page_size;
        public ushort pointer_format;
        public ulong segment_offset;
        public uint max_valid_pointer;
        public ushort page_count;
    }
}
