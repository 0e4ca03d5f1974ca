/*
 * Serializes a symbol and renders it as a two-column row. RowHeader takes the column titles from
 * loc.ExpName and loc.ExpValue under the same "Name" and "Value" keys that ToTableRow writes.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{

    /// <summary>
    /// One entry of the file's symbol table (LC_SYMTAB), shown as a name-value row.
    /// </summary>
    [DataContract]
    public class KMachoSymbol : KRawData
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name;

        /// <summary>
        /// Unlike the other fields, Value is serialized even when zero, so a symbol with value 0
        /// keeps its "value" entry. External is left out when it is false.
        /// </summary>
        [DataMember(Name = "value", EmitDefaultValue = true)]
        public ulong Value;

        [DataMember(Name = "external", EmitDefaultValue = false)]
        public bool External;

        public KMachoSymbol() { }

        public KMachoSymbol(string name, ulong value, bool external)
        {
            this.Name = name;
            this.Value = value;
            this.External = external;
        }

        public KUITableRow ToTableRow(LocalizationMacho loc)
        {
            // Value goes in as a number rather than a hex string, unlike the offsets in section
            // and segment rows.
            return new()
            {
                { "Name", CleanupString(Name) },
                { "Value", (ulong?)Value },
            };
        }

        public class RowHeader
        {
            public KUIPrimitive Name;
            public KUIPrimitive Value;

            public RowHeader(LocalizationMacho loc)
            {
                Name = loc.ExpName;
                Value = loc.ExpValue;
            }

            public KUITableHeaderItem[] ToHeader()
            {
                return [
                    new KUITableHeaderItem("Name", Name),
                    new KUITableHeaderItem("Value", Value),
                ];
            }
        }
    }
}
