/*
 * Builds a layout block of kind Tabs holding a list of tabs, an optional style set and the index
 * of the tab shown first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    [DataContract]
    public class KUITabControl : KUILayoutItem
    {

        /// <summary>
        /// JsonProperty Order values -4 to -2 place these members after "type" (Order -10) when
        /// Newtonsoft writes the object.
        /// </summary>
        [DataMember(Name = "style", EmitDefaultValue = false, IsRequired = false), Newtonsoft.Json.JsonProperty(Order = -4)]
        public System.Collections.Generic.HashSet<TabsStyle>? Style;

        [DataMember(Name = "defaultSelection", EmitDefaultValue = false, IsRequired = false), Newtonsoft.Json.JsonProperty(Order = -3)]
        public int? DefaultSelection;

        [DataMember(Name = "content", EmitDefaultValue = false, IsRequired = false), Newtonsoft.Json.JsonProperty(Order = -2)]
        public List<KUITab>? Content;

        public KUITabControl() : base(SecType.Tabs) { }
        /// <summary>
        /// Reads only style, defaultSelection and content, and an absent key leaves null. NavKey
        /// and NavName from the base class are not read here. Type is Tabs through the constructor.
        /// </summary>
        public static KUITabControl Parse(Newtonsoft.Json.JsonSerializer serializer, Newtonsoft.Json.Linq.JObject jo) => new()
        {
            Style = jo[JsonName(nameof(Style))]?.ToObject<System.Collections.Generic.HashSet<TabsStyle>>(serializer),
            DefaultSelection = jo[JsonName(nameof(DefaultSelection))]?.ToObject<int?>(serializer),
            Content = jo[JsonName(nameof(Content))]?.ToObject<List<KUITab>>(serializer),
        };

        /// <summary>
        /// Searches fields only, and First() throws if a field has no DataMember attribute.
        /// </summary>
        internal static string? JsonName(string name) => typeof(KUITabControl).GetField(name)?.GetCustomAttributes(typeof(DataMemberAttribute), false).First() as DataMemberAttribute is { } fn ? fn.Name : null;
    }
}
