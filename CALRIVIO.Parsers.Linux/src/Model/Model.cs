/*
 * Defines the data-contract records an ELF parse yields (sections, segments, a summary and
 * symbols), each derived from KRawData and serialized under the lowercase names in its DataMember
 * attributes. Section, segment and symbol records build table rows whose string keys are the same
 * strings as the keys of the header items made by their nested row header classes, which take
 * their labels from LocalizationElf. The summary instead renders through ToUI after loading
 * LocalizationElf. Offsets, addresses and sizes appear as lowercase hex padded to at least six
 * digits.
 */
using System.Runtime.Serialization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using CALRIVIO.Parsers.Linux.Localization;
using System;

namespace CALRIVIO.Parsers.Linux.Model;

/// <summary>
/// One section record. Because EmitDefaultValue is false, members left at their default are dropped
/// from serialized output: a section at offset 0 or with Present false has no offset or present
/// key.
/// </summary>
[DataContract]
public class KElfSection : KRawData
{
    [DataMember(Name = "name", EmitDefaultValue = false)]
    public string Name;

    [DataMember(Name = "type", EmitDefaultValue = false)]
    public string Type;

    [DataMember(Name = "offset", EmitDefaultValue = false)]
    public ulong Offset;

    /// <summary>
    /// RVA and Flags are nullable, so only null is omitted; an RVA of 0 is still written, unlike an
    /// Offset of 0.
    /// </summary>
    [DataMember(Name = "rva", EmitDefaultValue = false)]
    public ulong? RVA;

    [DataMember(Name = "size", EmitDefaultValue = false)]
    public ulong Size;

    [DataMember(Name = "flags", EmitDefaultValue = false)]
    public ulong? Flags;

    [DataMember(Name = "present", EmitDefaultValue = false)]
    public bool Present;

    [DataMember(Name = "entropy", EmitDefaultValue = false)]
    public double? Entropy;

    public KElfSection()
    {
    }

    public KElfSection(string name, string type, ulong offset, ulong? rVA, ulong size, ulong? flags, bool present, double? ent)
    {
        Name = name;
        Type = type;
        Offset = offset;
        RVA = rVA;
        Size = size;
        Flags = flags;
        Present = present;
        Entropy = ent;
    }

    /// <summary>
    /// Name goes through the inherited CleanupString, and the type cell uses key SecType to match
    /// the header. With format x6, an offset of 0x1a0 shows as 0001a0, and values longer than six
    /// digits print in full. A null RVA leaves its cell null, while Flags and Entropy pass as raw
    /// nullable values without formatting.
    /// </summary>
    public KUITableRow ToTableRow(LocalizationElf loc)
    {
        return new KUITableRow
        {
            { "Name", CleanupString(Name) },
            { "SecType", Type },
            { "Offset", Offset.ToString("x6") },
            { "RVA", RVA?.ToString("x6") },
            { "Size", Size.ToString("x6") },
            { "Flags", Flags },
            { "Entropy", Entropy }
        };
    }

    /// <summary>
    /// Column headers for section tables: each field holds one LocalizationElf label and is named
    /// after the row key it heads.
    /// </summary>
    public class RowHeader
    {
        public KUIPrimitive Name;
        public KUIPrimitive SecType;
        public KUIPrimitive Offset;
        public KUIPrimitive RVA;
        public KUIPrimitive Size;
        public KUIPrimitive Flags;
        public KUIPrimitive Entropy;

        public RowHeader(LocalizationElf loc)
        {
            Name = loc.SecName;
            SecType = loc.SecType;
            Offset = loc.SecOffset;
            RVA = loc.SecRVA;
            Size = loc.SecSize;
            Flags = loc.SecFlags;
            Entropy = loc.SecEntropy;
        }
        /// <summary>
        /// Array order sets column order, and each key is the same string ToTableRow uses for that
        /// cell.
        /// </summary>
        public KUITableHeaderItem[] ToHeader()
        {
            return new KUITableHeaderItem[]{
                new("Name", Name),
                new("SecType", SecType),
                new("Offset", Offset),
                new("RVA", RVA),
                new("Size", Size),
                new("Flags", Flags),
                new("Entropy", Entropy),
            };
        }
    }
}

/// <summary>
/// One segment record. All numeric members are nullable, so only null is dropped on serialization
/// and a zero offset or size is still written. Sections is a count, serialized as sectionsCount.
/// </summary>
[DataContract]
public class KElfSegment : KRawData
{
    [DataMember(Name = "type", EmitDefaultValue = false)]
    public string Type;

    [DataMember(Name = "offset", EmitDefaultValue = false)]
    public ulong? Offset;

    [DataMember(Name = "rva", EmitDefaultValue = false)]
    public ulong? RVA;

    [DataMember(Name = "size", EmitDefaultValue = false)]
    public ulong? Size;

    [DataMember(Name = "sectionsCount", EmitDefaultValue = false)]
    public int? Sections;

    public KElfSegment()
    {
    }

    public KElfSegment(string segType, ulong? segOffset, ulong? segRVA, ulong? segSize, int? segSections)
    {
        Type = segType;
        Offset = segOffset;
        RVA = segRVA;
        Size = segSize;
        Sections = segSections;
    }

    /// <summary>
    /// Each hex cell is formatted only when its value is set; a null stays a null cell, and the
    /// section count passes unformatted.
    /// </summary>
    public KUITableRow ToTableRow(LocalizationElf loc)
    {
        return new KUITableRow
        {
            {"SegType", Type},
            { "Offset", Offset?.ToString("x6") },
            { "RVA", RVA?.ToString("x6") },
            { "Size", Size?.ToString("x6") },
            {"Sections", Sections}
        };
    }

    public class RowHeader
    {
        public KUIPrimitive SegType;
        public KUIPrimitive Offset;
        public KUIPrimitive RVA;
        public KUIPrimitive Size;
        public KUIPrimitive Sections;

        public RowHeader(LocalizationElf loc)
        {
            SegType = loc.SegType;
            Offset = loc.SegOffset;
            RVA = loc.SegRVA;
            Size = loc.SegSize;
            Sections = loc.SegSections;
        }
        public KUITableHeaderItem[] ToHeader()
        {
            return new KUITableHeaderItem[]{
                new("SegType", SegType),
                new("Offset", Offset),
                new("RVA", RVA),
                new("Size", Size),
                new("Sections", Sections)
            };
        }
    }
}

[DataContract]
public partial class KElfSummary : KRawData
{
    /// <summary>
    /// Every summary member is nullable, so IsElf64 or IsElfBE set to false is still serialized and
    /// only null is omitted.
    /// </summary>
    [DataMember(Name = "soName", EmitDefaultValue = false)]
    public string? SoName;

    [DataMember(Name = "isElf64", EmitDefaultValue = false)]
    public bool? IsElf64;

    [DataMember(Name = "isElfBE", EmitDefaultValue = false)]
    public bool? IsElfBE;

    [DataMember(Name = "machine", EmitDefaultValue = false)]
    public string? Machine;

    [DataMember(Name = "osAbi", EmitDefaultValue = false)]
    public string? OsAbi;

    [DataMember(Name = "eType", EmitDefaultValue = false)]
    public string? EType;

    /// <summary>
    /// Serialized as segmentCount and sectionCount, matching the program and section header labels
    /// in LocalizationElf.
    /// </summary>
    [DataMember(Name = "segmentCount", EmitDefaultValue = false)]
    public int? Segments;

    [DataMember(Name = "sectionCount", EmitDefaultValue = false)]
    public int? Sections;

    [DataMember(Name = "fileSize", EmitDefaultValue = false)]
    public ulong? FileSize;

    public KElfSummary()
    {
    }

    public KElfSummary(string? soName, bool? isElf64, bool? isElfBE, string? machine, string? osAbi, string? eType, int? segments, int? sections, ulong? fileSize)
    {
        SoName = soName;
        IsElf64 = isElf64;
        IsElfBE = isElfBE;
        Machine = machine;
        OsAbi = osAbi;
        EType = eType;
        Segments = segments;
        Sections = sections;
        FileSize = fileSize;
    }

    /// <summary>
    /// Loads LocalizationElf from the given loader and passes it with the loader to the
    /// two-argument ToUI overload.
    /// </summary>
    public override KUILayoutItem ToUI(LocalizationLoader ll)
    {
        return ToUI(ll, ll.Load<LocalizationElf>());
    }
}

/// <summary>
/// One symbol, used for both import and export rows. Address and External are not nullable, so an
/// address of 0 or External false is left out of serialized output.
/// </summary>
[DataContract]
public class KElfSymbol : KRawData
{
    [DataMember(Name = "name", EmitDefaultValue = false)]
    public string Name;

    [DataMember(Name = "address", EmitDefaultValue = false)]
    public ulong Address;

    [DataMember(Name = "type", EmitDefaultValue = false)]
    public string Type;

    [DataMember(Name = "external", EmitDefaultValue = false)]
    public bool External;

    public KElfSymbol()
    {
    }

    public KElfSymbol(string name, ulong address, string type, bool external)
    {
        Name = name;
        Address = address;
        Type = type;
        External = external;
    }

    /// <summary>
    /// Export rows carry the address as x6 hex under key Address; the type cell uses key SymType,
    /// as the export header does.
    /// </summary>
    public KUITableRow ToTableRowExport(LocalizationElf loc)
    {
        return new KUITableRow
        {
            { "Name", CleanupString(Name)},
            { "SymType", Type},
            { "Address", Address.ToString("x6") },
        };
    }

    /// <summary>
    /// Import rows have no address column: only the cleaned name and the type, matching
    /// RowHeaderImport.
    /// </summary>
    public KUITableRow ToTableRowImport(LocalizationElf loc)
    {
        return new KUITableRow
        {
            { "Name", CleanupString(Name)},
            { "SymType", Type}
        };
    }

    /// <summary>
    /// Header for import tables; the labels come from ImpName and ImpType.
    /// </summary>
    public class RowHeaderImport
    {
        public KUIPrimitive Name;
        public KUIPrimitive SymType;
        public RowHeaderImport(LocalizationElf loc)
        {
            Name = loc.ImpName;
            SymType = loc.ImpType;
        }
        public KUITableHeaderItem[] ToHeader()
        {
            return new KUITableHeaderItem[]{
                new("Name", Name),
                new("SymType", SymType),
            };
        }
    }

    /// <summary>
    /// Header for export tables; the labels come from the Exp fields, in the same key order as
    /// ToTableRowExport.
    /// </summary>
    public class RowHeaderExport
    {
        public KUIPrimitive Name;
        public KUIPrimitive SymType;
        public KUIPrimitive Address;
        public RowHeaderExport(LocalizationElf loc)
        {
            Name = loc.ExpName;
            SymType = loc.ExpType;
            Address = loc.ExpAddress;
        }
        public KUITableHeaderItem[] ToHeader()
        {
            return new KUITableHeaderItem[]{
                new("Name", Name),
                new("SymType", SymType),
                new("Address", Address),
            };
        }
    }
}
