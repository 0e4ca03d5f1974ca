/*
 * Describes one named chart series: an optional name and style set plus a list of points, read
 * from a JObject by their DataMember keys.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    [DataContract]
    public class KUISeries
    {

        [DataMember(Name = "name", EmitDefaultValue = false, IsRequired = false)]
        public KUIPrimitive? Name;

        [DataMember(Name = "style", EmitDefaultValue = false, IsRequired = false)]
        public System.Collections.Generic.HashSet<SeriesStyle>? Style;

        [DataMember(Name = "series", IsRequired = true)]
        public System.Collections.Generic.List<KUIPoint>? Series;


        /// <summary>
        /// An absent key leaves its member null, so "series" comes back null when missing, even
        /// though it is marked required.
        /// </summary>
        public static KUISeries Parse(Newtonsoft.Json.JsonSerializer serializer, Newtonsoft.Json.Linq.JObject jo) => new()
        {
            Name = jo[JsonName(nameof(Name))]?.ToObject<KUIPrimitive>(serializer),
            Style = jo[JsonName(nameof(Style))]?.ToObject<System.Collections.Generic.HashSet<SeriesStyle>>(serializer),
            Series = jo[JsonName(nameof(Series))]?.ToObject<System.Collections.Generic.List<KUIPoint>>(serializer),
        };

        /// <summary>
        /// Searches only public fields; a name with no such field gives null, and a field without a
        /// DataMember attribute makes First() throw.
        /// </summary>
        internal static string? JsonName(string name) => typeof(KUISeries).GetField(name)?.GetCustomAttributes(typeof(DataMemberAttribute), false).First() as DataMemberAttribute is { } fn ? fn.Name : null;

        public override string ToString() => $"Series {Name}, {Series?.Count ?? 0} points";
    }
}
