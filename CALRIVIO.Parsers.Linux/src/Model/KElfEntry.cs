/*
 * Holds one ELF entry point as a serializable record and turns it into a table row for display.
 * With EmitDefaultValue false, null fields are left out of the serialized form. ToTableRow and
 * RowHeader.ToHeader use the same keys, Offset, Section and EpType, so header columns match row
 * cells. Renaming a key in one place requires the same change in the other.
 */
using CALRIVIO.Parsers.Linux.Localization;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Linux.Model
{
  [DataContract]
  public class KElfEntry : KRawData
  {
    [DataMember(Name = "offset", EmitDefaultValue = false)] public long? Offset;
    [DataMember(Name = "sectionName", EmitDefaultValue = false)] public string Section;
    [DataMember(Name = "type", EmitDefaultValue = false)] public string Type;

    public KElfEntry() { }

    public KElfEntry(long? offset, string section, string type)
    {
      Offset = offset;
      Section = section;
      Type = type;
    }

    public KUITableRow ToTableRow(LocalizationElf loc)
    {
      var row = new KUITableRow();
      // Formats the offset as lowercase hex padded to six digits, so 4096 becomes "001000"; a null
      // offset leaves a null cell.
      row.Add("Offset", Offset?.ToString("x6"));
      row.Add("Section", CleanupString(Section));
      row.Add("EpType", Type);
      return row;
    }

    public class RowHeader
    {
      public KUIPrimitive Offset;
      public KUIPrimitive Section;
      public KUIPrimitive EpType;

      public RowHeader(LocalizationElf loc)
      {
        // Header labels come from the localization object; the row values themselves are not
        // localized.
        Offset = loc.EntrOffset;
        Section = loc.EntrSection;
        EpType = loc.EntrType;
      }

      public KUITableHeaderItem[] ToHeader()
      {
        return [
            new KUITableHeaderItem("Offset", Offset),
            new KUITableHeaderItem("Section", Section),
            new KUITableHeaderItem("EpType", EpType),
          ];
      }
    }
  }
}
