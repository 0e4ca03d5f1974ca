/*
 * Models one Mach-O segment as a serializable record and renders it as a table row under the
 * localized columns from the nested RowHeader. Each row cell uses the same key as its header
 * column. Null fields are left out of the serialized output and give null cells.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public class KMachoSegment : KRawData
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name;

        [DataMember(Name = "offset", EmitDefaultValue = false)]
        public ulong? Offset;

        [DataMember(Name = "size", EmitDefaultValue = false)]
        public ulong? Size;

        [DataMember(Name = "rva", EmitDefaultValue = false)]
        public ulong? RVA;

        [DataMember(Name = "vmSize", EmitDefaultValue = false)]
        public ulong? VmSize;

        /// <summary>
        /// Serialized as "sectionsCount". It holds the number of sections in the segment, not the
        /// sections themselves.
        /// </summary>
        [DataMember(Name = "sectionsCount", EmitDefaultValue = false)]
        public uint? Sections;

        public KMachoSegment() { }

        public KMachoSegment(string name, ulong? offset, ulong? size, ulong? rVA, ulong? vmSize, uint? sections)
        {
            this.Name = name;
            this.Offset = offset;
            this.Size = size;
            this.RVA = rVA;
            this.VmSize = vmSize;
            this.Sections = sections;
        }

        /// <summary>
        /// Offset, Size, RVA and VmSize become lowercase hex padded to at least six digits, so a
        /// size of 0x4000 gives "004000". The section count is written in decimal, so 3 gives "3".
        /// The keys must match those in RowHeader.ToHeader.
        /// </summary>
        public KUITableRow ToTableRow(LocalizationMacho loc)
        {
            return new()
            {
                {"SegName", CleanupString(Name)},
                {"SegOffset", Offset?.ToString("x6")},
                {"SegSize", Size?.ToString("x6")},
                {"SegRVA", RVA?.ToString("x6")},
                {"SegVmSize", VmSize?.ToString("x6")},
                {"SegSections", Sections?.ToString()},
            };
        }

        /// <summary>
        /// Takes the localized column titles from the localization and pairs each one with the key
        /// that ToTableRow writes.
        /// </summary>
        public class RowHeader
        {
            public KUIPrimitive SegName;
            public KUIPrimitive SegOffset;
            public KUIPrimitive SegSize;
            public KUIPrimitive SegRVA;
            public KUIPrimitive SegVmSize;
            public KUIPrimitive SegSections;

            public RowHeader(LocalizationMacho loc)
            {
                SegName = loc.SegName;
                SegOffset = loc.SegOffset;
                SegSize = loc.SegSize;
                SegRVA = loc.SegRVA;
                SegVmSize = loc.SegVmSize;
                SegSections = loc.SegSections;

            }
            public KUITableHeaderItem[] ToHeader()
            {
                return [
                    new KUITableHeaderItem("SegName", SegName),
                    new KUITableHeaderItem("SegOffset", SegOffset),
                    new KUITableHeaderItem("SegSize", SegSize),
                    new KUITableHeaderItem("SegRVA", SegRVA),
                    new KUITableHeaderItem("SegVmSize", SegVmSize),
                    new KUITableHeaderItem("SegSections", SegSections),
                ];
            }
        }
    }
}
