using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// What a viewer does with a value beyond showing it: a severity (a KUISuspicionLevel value), a
    /// link and a coloured tag.
    /// </summary>
    [DataContract]
    public class KUIControl
    {
        [DataMember(Name = "severity", EmitDefaultValue = false)]
        public uint? Severity;

        [DataMember(Name = "href", EmitDefaultValue = false)]
        public string? Href;

        [DataMember(Name = "tag", EmitDefaultValue = false)]
        public TagControl? Tag;

        public bool IsSimple => Severity == null && Href == null && Tag == null;

        public KUIControl Clone() => (KUIControl)MemberwiseClone();

        public static KUIControl? Parse(JsonSerializer serializer, JObject? jo) => jo?.ToObject<KUIControl>(serializer);
    }
}
