/*
 * Builds a table layout block: header items map a dataIndex key to a column title, and each row is
 * a string-keyed dictionary of cell values. Columns live in a dictionary keyed by DataIndex behind
 * the Header property, so each key appears once. Rows are appended to Content in call order, and
 * AddColumns and AddRows return the table for chaining.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;


namespace CALRIVIO.UILayout.Model.UI
{
    [DataContract]
    public class KUITableHeaderItem
    {
        [DataMember(Name = "dataIndex", EmitDefaultValue = false, IsRequired = false)]
        public string DataIndex;
        [DataMember(Name = "title", IsRequired = false, EmitDefaultValue = false)]
        public KUIPrimitive Title;

        /// <summary>
        /// DataIndex starts empty rather than null; Title stays null.
        /// </summary>
        public KUITableHeaderItem()
        {
            DataIndex = "";
        }

        public KUITableHeaderItem(string dataIndex, KUIPrimitive title)
        {
            DataIndex = dataIndex;
            Title = title;
        }
    }

    public class KUITableRow : Dictionary<string, KUIVal?>
    {

    }

    [DataContract]
    public class KUITable : KUILayoutItem
    {
        [DataMember(Name = "itemsToShow", IsRequired = false, EmitDefaultValue = false), Newtonsoft.Json.JsonProperty(Order = -5)]
        public int? ItemsToShow;

        [DataMember(Name = "style", EmitDefaultValue = false, IsRequired = false), Newtonsoft.Json.JsonProperty(Order = -4)]
        public HashSet<TableStyle>? Style;

        [DataMember(Name = "content", IsRequired = true), Newtonsoft.Json.JsonProperty(Order = -2)]
        public List<KUITableRow>? Content;

        /// <summary>
        /// The getter builds a new list on each call and never returns null, so adding to that list
        /// changes nothing in the table. The setter replaces every column: null clears them, and
        /// two items with the same DataIndex make ToDictionary throw ArgumentException.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(Order = -3), DataMember(Name = "header", EmitDefaultValue = false, IsRequired = false)]
        public List<KUITableHeaderItem>? Header { get => _Header.Values.ToList(); set => _Header = value is null ? new() : value.ToDictionary(x => x.DataIndex); }

        private Dictionary<string, KUITableHeaderItem> _Header = new Dictionary<string, KUITableHeaderItem>();

        public KUITable() : base(SecType.Table) { }

        /// <summary>
        /// A DataIndex that is already present makes Dictionary.Add throw ArgumentException;
        /// columns added before it in the same call stay.
        /// </summary>
        public KUITable AddColumns(params KUITableHeaderItem[] args)
        {
            foreach(var i in args)
            {
                _Header.Add(i.DataIndex, i);
            }
            return this;
        }

        /// <summary>
        /// Creates Content on first use; each row is added by reference, not copied.
        /// </summary>
        public KUITable AddRows(params KUITableRow[] rows)
        {
            Content ??= new();
            foreach(var row in rows)
            {
                Content.Add(row);
            }
            return this;
        }

        /// <summary>
        /// Header goes through its setter, so a dataIndex repeated in the JSON throws here. Other
        /// absent keys leave null, including content despite IsRequired.
        /// </summary>
        public static KUITable Parse(Newtonsoft.Json.JsonSerializer serializer, Newtonsoft.Json.Linq.JObject jo) => new()
        {
            ItemsToShow = jo[JsonName(nameof(ItemsToShow))]?.ToObject<int?>(serializer),
            Style = jo[JsonName(nameof(Style))]?.ToObject<System.Collections.Generic.HashSet<TableStyle>>(serializer),
            Header = jo[JsonName(nameof(Header))]?.ToObject<List<KUITableHeaderItem>>(serializer),
            Content = jo[JsonName(nameof(Content))]?.ToObject<List<KUITableRow>>(serializer),
        };

        /// <summary>
        /// Looks up fields, then properties such as Header.
        /// </summary>
        internal static string? JsonName(string name) => ((System.Reflection.MemberInfo?)typeof(KUITable).GetField(name) ?? typeof(KUITable).GetProperty(name))?.GetCustomAttributes(typeof(DataMemberAttribute), false).First() as DataMemberAttribute is { } fn ? fn.Name : null;
    }
}
