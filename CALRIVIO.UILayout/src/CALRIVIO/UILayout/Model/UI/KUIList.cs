using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// A titled list of values and blocks. Content takes any sequence of values, such as a list of
    /// primitives or of blocks.
    /// </summary>
    [DataContract]
    public class KUIList : KUILayoutItem
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public KUIPrimitive? Name;

        [DataMember(Name = "style", EmitDefaultValue = false)]
        public HashSet<ListStyle>? Style;

        [DataMember(Name = "itemsToShow", EmitDefaultValue = false)]
        public int? ItemsToShow;

        [DataMember(Name = "content", EmitDefaultValue = false)]
        public IEnumerable<KUIVal>? Content;

        public KUIList() : base(SecType.List) { }
    }
}
