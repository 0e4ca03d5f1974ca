/*
 * Holds a library and a name for one import entry and renders it as a table row whose keys match
 * the columns built by the nested RowHeader. It also defines value equality, so entries with the
 * same library and name count as one in collections that use IEquatable.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public class KMachoImport : KRawData, IEquatable<KMachoImport>
    {
        public KMachoImport()
        {
        }

        public KMachoImport(string lib, string name)
        {
            Lib = lib;
            Name = name;
        }

        /// <summary>
        /// Written even when null, unlike Name.
        /// </summary>
        [DataMember(Name = "lib", EmitDefaultValue = true)]
        public string? Lib;

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string? Name;

        public KUITableRow ToTableRow(LocalizationMacho loc)
        {
            var tableRow = new KUITableRow();
            // Lib goes into the row as given and may be null; only Name passes through
            // CleanupString.
            tableRow.Add("Lib", Lib!);
            tableRow.Add("Name", CleanupString(Name));
            return tableRow;
        }

        public class RowHeader
        {
            public KUIPrimitive Lib;
            public KUIPrimitive Name;

            public RowHeader(LocalizationMacho loc)
            {
                Lib = loc.ImpLib;
                Name = loc.ImpName;
            }

            public KUITableHeaderItem[] ToHeader()
            {
                return
                    [
                        new KUITableHeaderItem("Lib", Lib),
                        new KUITableHeaderItem("Name", Name)
                    ];
            }
        }

        /// <summary>
        /// Uses ordinal string equality on both fields, so entries match only when library and name
        /// are exactly equal, with two nulls counting as equal.
        /// </summary>
        public bool Equals(KMachoImport? other)
        {
            if (other == null)
                return false;

            return (Lib == other.Lib) && (Name == other.Name);
        }

        /// <summary>
        /// Each null field contributes 0 and the two hashes are combined by XOR, so entries equal
        /// under Equals always hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            var xLib = Lib == null ? 0 : Lib.GetHashCode();
            var yName = Name == null ? 0 : Name.GetHashCode();

            return xLib ^ yName;
        }
    }
}
