using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// A label and its value; a null value is written as null.
    /// </summary>
    [DataContract]
    public class KUIKeyValuePair
    {
        [DataMember(Name = "key")]
        public KUIPrimitive Key;

        [DataMember(Name = "value")]
        public KUIVal? Value;

        public KUIKeyValuePair(KUIPrimitive key, KUIVal? value)
        {
            Key = key;
            Value = value;
        }
    }
}
