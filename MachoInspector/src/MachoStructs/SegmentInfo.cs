/*
 * Holds the fields of one Mach-O segment load command, copied from either the 32-bit or the 64-bit
 * segment struct, along with the sections added to it. It translates between file offsets and
 * virtual addresses inside the segment. Code in the same assembly appends sections through
 * AddSection, and the lookups by address or offset scan them in insertion order and return the
 * first match. Buffers are taken from the owning MachoFile over FileOff and FileSize.
 */
using MachoInspector.FileTypes;
using System.Linq;

namespace MachoInspector.MachoStructs
{
    public class SegmentInfo
    {
        public readonly MachoFile Macho;

        public readonly List<SectionInfo> Sections = new List<SectionInfo>();
        public readonly long EndPos;
        /// <summary>
        /// Records which constructor built the object: false for the 32-bit segment struct, true
        /// for the 64-bit one.
        /// </summary>
        public readonly bool Is64;
        public readonly string Name;
        public readonly ulong VmAddr;
        public readonly ulong VmSize;
        public readonly ulong FileOff;
        public readonly ulong FileSize;
        public readonly uint MaxProt;
        public readonly uint InitProt;
        public readonly uint NSects;
        public readonly uint Flags;

        public bool IsCorrupted
        {
            // A segment with no file bytes is never flagged. Otherwise the range from FileOff to
            // FileOff + FileSize must lie inside the file; for example, offset 0x1000 with size
            // 0x2000 in a 0x2800-byte file is corrupted.
            get => FileSize != 0 && (FileOff < 0 || FileOff >= (ulong)Macho.FileSize || (FileOff + FileSize) > (ulong)Macho.FileSize);
        }

        public SegmentInfo(MachoFile macho, Segment curSegment, long pos)
        {
            Macho = macho;
            EndPos = pos;
            Is64 = false;
            Name = OsxFile.GetString(curSegment.GetSegName());
            VmAddr = curSegment.VmAddr;
            VmSize = curSegment.VmSize;
            FileOff = curSegment.FileOff;
            FileSize = curSegment.FileSize;
            MaxProt = curSegment.MaxProt;
            InitProt = curSegment.InitProt;
            NSects = curSegment.NSects;
            Flags = curSegment.Flags;
        }

        public SegmentInfo(MachoFile macho, Segment64 curSegment, long pos)
        {
            Macho = macho;
            EndPos = pos;
            Is64 = true;
            Name = OsxFile.GetString(curSegment.GetSegName());
            VmAddr = curSegment.VmAddr;
            VmSize = curSegment.VmSize;
            FileOff = curSegment.FileOff;
            FileSize = curSegment.FileSize;
            MaxProt = curSegment.MaxProt;
            InitProt = curSegment.InitProt;
            NSects = curSegment.NSects;
            Flags = curSegment.Flags;
        }

        public long FileOffsetToRVA(ulong offset)
        {
            // Example: with FileOff 0x1000, FileSize 0x2000 and VmAddr 0x100001000, offset 0x1800
            // maps to 0x100001800, and offset 0x3000 falls outside and gives -1.
            if (offset < FileOff || offset >= (FileOff + FileSize))
                return -1;
            return (long)VmAddr + (long)(offset - FileOff);
        }

        public bool RVAInSegment(ulong rva)
        {
            // Uses VmSize, so addresses in the part of the segment with no file bytes still count
            // as inside.
            return rva >= VmAddr && rva < VmAddr + VmSize;
        }

        public long RVAToFileOffset(ulong rva)
        {
            // Bounded by FileSize rather than VmSize, so an address that RVAInSegment accepts can
            // still give -1 here when it has no bytes in the file.
            if (rva < VmAddr || rva >= VmAddr + FileSize)
                return -1;

            return (long)FileOff + (long)(rva - VmAddr);
        }

        /// <summary>
        /// Returns the first section, in the order added, whose range contains the address, or
        /// null.
        /// </summary>
        public SectionInfo? SectionByRVA(ulong rva) => Sections?.FirstOrDefault(x => x.RVAInSection(rva));
        public SectionInfo? SectionByFileOffset(ulong offset) => Sections?.FirstOrDefault(x => x.FileOffsetInSection(offset));

        internal void AddSection(Section curSection)
        {
            Sections.Add(new SectionInfo(this, curSection));
        }

        internal void AddSection(Section64 curSection)
        {
            Sections.Add(new SectionInfo(this, curSection));
        }
        /// <summary>
        /// Matches the section name exactly; if several sections share the name, the first one
        /// added wins.
        /// </summary>
        public SectionInfo? GetSection(string sectionName) => Sections.Where(x => x.SectName == sectionName).FirstOrDefault();

        /// <summary>
        /// The stream covers exactly the segment's bytes in the file; the caller owns it and must
        /// dispose it.
        /// </summary>
        public Stream? GetBuffer() => Macho.GetBuffer((long)FileOff, (long)FileSize);

        public override string ToString()
        {
            // Example: a segment named __TEXT at offset 0 with size 0x4000 prints "__TEXT:
            // 00000000-00004000".
            return $"{Name}: {FileOff:x8}-{FileOff + FileSize:x8}" + (IsCorrupted ? " (corrupted)" : "");
        }
    }
}
