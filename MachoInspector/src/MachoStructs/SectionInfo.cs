/*
 * Wraps one section of a segment in width-independent form. Both constructors copy the 32- or
 * 64-bit record into ulong address and size fields and trim the name at its first NUL. The range
 * tests report whether an address or file offset falls inside the section, and GetBuffer asks the
 * owning file for the section's bytes. Zero-fill sections occupy no file space, so offset lookups
 * and GetBuffer skip them.
 */
using MachoInspector.FileTypes;

namespace MachoInspector.MachoStructs
{
    public class SectionInfo
    {
        public readonly SegmentInfo Segment;

        public readonly string SectName;
        public readonly ulong Addr;
        public readonly ulong Size;
        public readonly uint Offset;
        public readonly uint Align;
        public readonly uint Flags;
        public readonly uint Reserved1;
        public readonly uint Reserved2;

        /// <summary>
        /// Keeps only the low 8 bits; for example, flags 0x80000400 give S_REGULAR.
        /// </summary>
        public SectionType SecType => (SectionType)(Flags & Macros.SECTION_TYPE);

        /// Zero-fill sections have no bytes in the file (their offset is 0).
        public bool IsZeroFill => SecType == SectionType.S_ZEROFILL || SecType == SectionType.S_GB_ZEROFILL ||
                                  SecType == SectionType.S_THREAD_LOCAL_ZEROFILL;

        public SectionInfo(SegmentInfo seg, Section s)
        {
            Segment = seg;
            SectName = OsxFile.GetString(s.GetSectName());
            Addr = s.Addr;
            Size = s.Size;
            Offset = s.Offset;
            Align = s.Align;
            Flags = s.Flags;
            Reserved1 = s.Reserved1;
            Reserved2 = s.Reserved2;
        }

        public SectionInfo(SegmentInfo seg, Section64 s)
        {
            Segment = seg;
            // GetString stops at the first NUL, or keeps all 16 bytes when there is none.
            SectName = OsxFile.GetString(s.GetSectName());
            Addr = s.Addr;
            Size = s.Size;
            Offset = s.Offset;
            Align = s.Align;
            Flags = s.Flags;
            Reserved1 = s.Reserved1;
            Reserved2 = s.Reserved2;
        }

        public bool RVAInSection(ulong rva)
        {
            // Half-open range: Addr 0x1000 with Size 0x20 covers 0x1000 through 0x101f. A section
            // of size 0 matches nothing.
            return rva >= Addr && rva < Addr + Size;
        }

        public bool FileOffsetInSection(ulong offset)
        {
            // Zero-fill is tested first so that such sections never match a file offset.
            return !IsZeroFill && offset >= Offset && offset < Offset + Size;
        }

        /// The section's bytes in the file; null for zero-fill sections.
        public Stream? GetBuffer() => IsZeroFill ? null : Segment.Macho.GetBuffer(Offset, (long)Size);

        public override string ToString()
        {
            // Shows the segment and section names and the file range in hex, with the end
            // exclusive.
            return $"{Segment.Name},{SectName}: {Offset:x8}-{Offset + Size:x8}";
        }
    }
}
