/*
 * Pairs one tab's optional title with the layout block it shows, which is always written.
 */
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    [DataContract]
    public class KUITab
    {

        [DataMember(Name = "name", IsRequired = false, EmitDefaultValue = false)]
        public KUIPrimitive? Name;
        [DataMember(Name = "content", IsRequired = true)]
        public KUILayoutItem Content;

        public KUITab() { }

        public KUITab(KUIPrimitive? name, KUILayoutItem content)
        {
            Name = name;
            Content = content;
        }
    }
}
