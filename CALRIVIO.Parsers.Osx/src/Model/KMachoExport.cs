/*
 * Holds a name and an unsigned address for one export entry, serialized through its data contract.
 * ToTableRowExport turns it into a table row, and the nested RowHeaderExport builds the matching
 * columns from localized captions, using the same "Name" and "Value" keys.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public class KMachoExport : KRawData
    {
        public KMachoExport()
        {
        }

        public KMachoExport(string name, ulong address)
        {
            Name = name;
            Address = address;
        }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name;

        /// <summary>
        /// Written even when zero, so an entry at address 0 still appears in serialized output.
        /// </summary>
        [DataMember(Name = "Address", EmitDefaultValue = true)]
        public ulong Address;

        public KUITableRow ToTableRowExport(LocalizationMacho loc)
        {
            var tableRow = new KUITableRow();
            tableRow.Add("Name", CleanupString(Name));
            // Lowercase hex padded to at least six digits; 8000 becomes "001f40", and longer
            // values keep all their digits.
            tableRow.Add("Value", Address.ToString("x6"));
            return tableRow;
        }

        public class RowHeaderExport
        {
            public KUIPrimitive Name;
            public KUIPrimitive Value;

            public RowHeaderExport(LocalizationMacho loc)
            {
                Name = loc.ExpName;
                Value = loc.ExpValue;
            }

            public KUITableHeaderItem[] ToHeader()
            {
                return
                    [
                        new KUITableHeaderItem("Name", Name),
                        new KUITableHeaderItem("Value", Value)
                    ];
            }
        }
    }
}
