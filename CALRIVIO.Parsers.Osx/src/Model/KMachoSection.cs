/*
 * Models one Mach-O section as a serializable record and turns it into a table row. A caller
 * builds one RowHeader from the Mach-O localization to get the localized column titles, then calls
 * ToTableRow on each section. Each row cell uses the same key as its header column, and a null
 * number gives a null cell. Fields left null are omitted from the serialized output.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{

    [DataContract]
    public class KMachoSection : KRawData
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name;

        [DataMember(Name = "segment", EmitDefaultValue = false)]
        public string Segment;

        [DataMember(Name = "offset", EmitDefaultValue = false)]
        public ulong? Offset;

        [DataMember(Name = "rva", EmitDefaultValue = false)]
        public ulong? RVA;

        [DataMember(Name = "size", EmitDefaultValue = false)]
        public ulong? Size;

        [DataMember(Name = "entropy", EmitDefaultValue = false)]
        public double? Entropy;

        public KMachoSection() { }

        public KMachoSection(string name, string segment, ulong? offset, ulong? rVA, ulong? size, double? entropy)
        {
            this.Name = name;
            this.Segment = segment;
            this.Offset = offset;
            this.RVA = rVA;
            this.Size = size;
            this.Entropy = entropy;
        }

        /// <summary>
        /// Offset, RVA and Size are formatted as lowercase hex padded to at least six digits, so
        /// 4096 becomes "001000" and 0x12345678 stays "12345678". Entropy goes in as the raw
        /// number. The keys here must stay identical to those in RowHeader.ToHeader, or the cells
        /// will not line up with their columns.
        /// </summary>
        public KUITableRow ToTableRow(LocalizationMacho loc)
        {
            return new()
            {
                {"SecName", CleanupString(Name)},
                {"SecSegment", CleanupString(Segment)},
                {"SecOffset", Offset?.ToString("x6")},
                {"SecRVA", RVA?.ToString("x6")},
                {"SecSize", Size?.ToString("x6")},
                {"Entropy", Entropy},
            };
        }

        /// <summary>
        /// Copies the localized titles out of the localization once per table and pairs each one
        /// with the key that ToTableRow uses. The Entropy column takes its title from
        /// loc.SecEntropy.
        /// </summary>
        public class RowHeader
        {
            public KUIPrimitive SecName;
            public KUIPrimitive SecSegment;
            public KUIPrimitive SecOffset;
            public KUIPrimitive SecRVA;
            public KUIPrimitive SecSize;
            public KUIPrimitive Entropy;

            public RowHeader(LocalizationMacho loc)
            {
                SecName = loc.SecName;
                SecSegment = loc.SecSegment;
                SecOffset = loc.SecOffset;
                SecRVA = loc.SecRVA;
                SecSize = loc.SecSize;
                Entropy = loc.SecEntropy;
            }
            public KUITableHeaderItem[] ToHeader()
            {
                return [
                    new KUITableHeaderItem("SecName", SecName),
                    new KUITableHeaderItem("SecSegment", SecSegment),
                    new KUITableHeaderItem("SecOffset", SecOffset),
                    new KUITableHeaderItem("SecRVA", SecRVA),
                    new KUITableHeaderItem("SecSize", SecSize),
                    new KUITableHeaderItem("Entropy", Entropy),
                ];
            }
        }
    }
}
