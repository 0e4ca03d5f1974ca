/*
 * A key/value layout block tagged with the KeyValue section type; its style, item limit and pairs
 * are each left out of the JSON when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// A block of labelled values.
    /// </summary>
    [DataContract]
    public class KUIKeyValue : KUILayoutItem
    {
        [DataMember(Name = "style", EmitDefaultValue = false)]
        public HashSet<KeyValueStyle>? Style;

        [DataMember(Name = "itemsToShow", EmitDefaultValue = false)]
        public int? ItemsToShow;

        [DataMember(Name = "content", EmitDefaultValue = false)]
        public List<KUIKeyValuePair>? Content;

        public KUIKeyValue() : base(SecType.KeyValue) { }
    }
}
