/*
 * Builds the ELF summary panel as a list with the header and summary styles, holding a single
 * key/value group. The class and byte order fields turn their nullable flags into labels, and give
 * no value when the flag is null. The file size is wrapped so that it is shown in the file-size
 * format.
 */
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;
using CALRIVIO.Parsers.Linux.Localization;

namespace CALRIVIO.Parsers.Linux.Model;

public partial class KElfSummary
{
    /// <summary>
    /// The summary block: one key/value pair for each summary field, under the Summary title.
    /// </summary>
    public KUILayoutItem ToUI(LocalizationLoader ll, LocalizationElf loc)
    {
        return new KUIList()
        {
            Name = loc.Summary,
            Style = [ListStyle.HEADER, ListStyle.SUMMARY],
            Content =
            [
                new KUIKeyValue()
                {
                    // The group holds nine pairs, one fewer than the ItemsToShow value of 10.
                    ItemsToShow = 10,
                    Content = [
                        new KUIKeyValuePair(loc.SOName, CleanupString(SoName)),
                        new KUIKeyValuePair(loc.Class, IsElf64 == null ? null : IsElf64.Value ? "ELF64" : "ELF32"),
                        new KUIKeyValuePair(loc.ByteOrder, IsElfBE == null ? null : IsElfBE.Value ? "Big endian" : "Little endian"),
                        new KUIKeyValuePair(loc.Machine, Machine),
                        new KUIKeyValuePair(loc.OsAbi, OsAbi),
                        new KUIKeyValuePair(loc.ObjType, EType),
                        new KUIKeyValuePair(loc.ProgHdr, Segments),
                        new KUIKeyValuePair(loc.SectHdr, Sections),
                        new KUIKeyValuePair(loc.FileSize, new KUIPrimitive(FileSize) { Format = PrimitiveFormat.FileSize })
                    ]
                }
            ]
        }.WithNavKey();
    }
}
