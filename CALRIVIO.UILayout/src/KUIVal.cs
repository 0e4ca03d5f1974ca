/*
 * Serves as the base type for every value: Parse routes a JSON token to a primitive, a tuple or a
 * layout block, and implicit conversions let plain CLR values be used wherever a KUIVal is
 * expected.
 */
namespace CALRIVIO.UILayout.Model.UI
{
    [System.Runtime.Serialization.DataContract]
    public class KUIVal
    {
        public static KUIVal Parse(Newtonsoft.Json.JsonSerializer serializer, Newtonsoft.Json.Linq.JToken jt)
        {
            if (jt is null)
            {
                throw new System.InvalidCastException();
            }
            // Every scalar goes to KUIPrimitive.Parse; a JSON null is included and yields a null
            // Str primitive.
            switch (jt.Type)
            {
                case Newtonsoft.Json.Linq.JTokenType.Null:
                case Newtonsoft.Json.Linq.JTokenType.String:
                case Newtonsoft.Json.Linq.JTokenType.Boolean:
                case Newtonsoft.Json.Linq.JTokenType.Integer:
                case Newtonsoft.Json.Linq.JTokenType.Float:
                    return KUIPrimitive.Parse(serializer, jt);

                default:
                    if (jt is Newtonsoft.Json.Linq.JArray ja)
                    {
                        return KUITuple.Parse(serializer, ja);
                    }
                    else if (jt is Newtonsoft.Json.Linq.JObject jo)
                    {
                        // Only a missing "type" key counts here. "type": null is a JValue, not a
                        // C# null, so such an object goes to KUILayoutItem.Parse.
                        if (jo["type"] is null)
                        {
                            return KUIPrimitive.Parse(serializer, jt);
                        }
                        return KUILayoutItem.Parse(serializer, jo);
                    }
                    // Other token kinds, such as Date, Bytes or Guid values, reach this point and
                    // throw.
                    throw new System.InvalidCastException();
            }
        }

        //Implicit cast puro
        public static implicit operator KUIVal(string str) => new KUIPrimitive(str);
        /// <summary>
        /// A null nullable boxes to null and becomes a null Str primitive. A value boxes as its
        /// underlying type, so int? 5 becomes Int 5 and float? 1.5f becomes Float 1.5.
        /// </summary>
        public static implicit operator KUIVal(int? iv) => new KUIPrimitive(iv);
        public static implicit operator KUIVal(uint? iv) => new KUIPrimitive(iv);
        public static implicit operator KUIVal(long? v) => new KUIPrimitive(v);
        public static implicit operator KUIVal(ulong? v) => new KUIPrimitive(v);
        public static implicit operator KUIVal(float? v) => new KUIPrimitive(v);
        public static implicit operator KUIVal(double? v) => new KUIPrimitive(v);
        public static implicit operator KUIVal(bool? v) => new KUIPrimitive(v);
    }
}
