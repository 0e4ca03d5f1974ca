using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// A layout block. It is written as an object whose "type" tells the block kind, and it may
    /// carry a navigation anchor and label.
    /// </summary>
    [DataContract]
    public class KUILayoutItem : KUIVal
    {
        [DataMember(Name = "type"), JsonProperty(Order = -10)]
        public SecType Type;

        [DataMember(Name = "navKey", EmitDefaultValue = false)]
        public string? NavKey;

        [DataMember(Name = "navName", EmitDefaultValue = false)]
        public KUIPrimitive? NavName;

        public KUILayoutItem(SecType type)
        {
            Type = type;
        }

        /// <summary>
        /// Builds the block named by "type". Tables and tabs read themselves; the other blocks are
        /// filled by their DataMember names.
        /// </summary>
        public static KUIVal Parse(JsonSerializer serializer, JObject jo)
        {
            KUILayoutItem ret;
            switch (jo["type"]?.ToObject<SecType>(serializer))
            {
                case SecType.Table:
                    return KUITable.Parse(serializer, jo);
                case SecType.Tabs:
                    return KUITabControl.Parse(serializer, jo);
                case SecType.List:
                    ret = new KUIList();
                    break;
                case SecType.KeyValue:
                    ret = new KUIKeyValue();
                    break;
                case SecType.Chart:
                    ret = new KUILineChart();
                    break;
                case SecType.CodeBlock:
                    ret = new KUICodeBlock();
                    break;
                default:
                    throw new InvalidCastException();
            }
            serializer.Populate(jo.CreateReader(), ret);
            return ret;
        }
    }
}
