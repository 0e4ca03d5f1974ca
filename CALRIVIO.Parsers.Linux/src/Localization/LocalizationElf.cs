/*
 * Collects the labels for the ELF views as read-only KUIPrimitive fields, each built from its
 * default display text and grouped by output part: summary, segments, sections, entropy,
 * libraries, imports, exports and entrypoints. The nested row header classes in the ELF model copy
 * these fields into their column headers, and KElfSummary gets the whole set through
 * LocalizationLoader.Load.
 */
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Linux.Localization;

public class LocalizationElf : LocalizationCollection
{
    public override string Name => "elf";

    /// <summary>
    /// Summary labels, listed in the same order as the members of KElfSummary, from its SO name to
    /// its file size.
    /// </summary>
    public readonly KUIPrimitive InfoHeader = new("Elf Info");
    public readonly KUIPrimitive Summary = new("Summary");
    public readonly KUIPrimitive SOName = new("SO Name");
    public readonly KUIPrimitive Class = new("Class");
    public readonly KUIPrimitive ByteOrder = new("ByteOrder");
    public readonly KUIPrimitive Machine = new("Machine");
    public readonly KUIPrimitive OsAbi = new("OS ABI");
    public readonly KUIPrimitive ObjType = new("Object Type");
    public readonly KUIPrimitive ProgHdr = new("Program Headers");
    public readonly KUIPrimitive SectHdr = new("Section Headers");
    public readonly KUIPrimitive FileSize = new("File Size");

    /// <summary>
    /// KElfSegment.RowHeader reads SegType through SegSections, so changing one of these texts
    /// changes that column of the segment table.
    /// </summary>
    public readonly KUIPrimitive Segments = new("Segments");
    public readonly KUIPrimitive SegType = new("Type");
    public readonly KUIPrimitive SegOffset = new("Offset");
    public readonly KUIPrimitive SegRVA = new("RVA");
    public readonly KUIPrimitive SegSize = new("Size");
    public readonly KUIPrimitive SegSections = new("Sections");

    /// <summary>
    /// KElfSection.RowHeader reads these. Texts such as Name, Type and Offset repeat in other
    /// groups but are separate fields, so one table's label can change without touching another.
    /// </summary>
    public readonly KUIPrimitive Sections = new("Sections");
    public readonly KUIPrimitive SecName = new("Name");
    public readonly KUIPrimitive SecType = new("Type");
    public readonly KUIPrimitive SecOffset = new("Offset");
    public readonly KUIPrimitive SecRVA = new("RVA");
    public readonly KUIPrimitive SecSize = new("Size");
    public readonly KUIPrimitive SecFlags = new("Flags");
    public readonly KUIPrimitive SecEntropy = new("Entropy");

    public readonly KUIPrimitive EntropyMap = new("Entropy Map");
    public readonly KUIPrimitive Entropy = new("Entropy");

    public readonly KUIPrimitive Linkers = new("Linkers");
    public readonly KUIPrimitive RefdLibs = new("Referenced Libs");
    public readonly KUIPrimitive Imports = new("Imports");
    /// <summary>
    /// KElfSymbol.RowHeaderImport reads ImpName and ImpType for the import table.
    /// </summary>
    public readonly KUIPrimitive ImpName = new("Name");
    public readonly KUIPrimitive ImpType = new("Type");

    public readonly KUIPrimitive Exports = new("Exports");
    /// <summary>
    /// KElfSymbol.RowHeaderExport reads these and builds its columns as name, type, address, not in
    /// the order they are declared here.
    /// </summary>
    public readonly KUIPrimitive ExpName = new("Name");
    public readonly KUIPrimitive ExpAddress = new("Address");
    public readonly KUIPrimitive ExpType = new("Type");

    public readonly KUIPrimitive Entrypoints = new("Entrypoints");
    public readonly KUIPrimitive EntrOffset = new("Offset");
    public readonly KUIPrimitive EntrSection = new("Section");
    public readonly KUIPrimitive EntrType = new("Type");
}
