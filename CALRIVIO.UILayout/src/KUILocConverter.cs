using Newtonsoft.Json.Linq;
using System;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// Writes a localization as its bare key, and reads any token but a JSON null back through its
    /// text form.
    /// </summary>
    public class KUILocConverter : Newtonsoft.Json.JsonConverter<KUILocalization?>
    {
        public override KUILocalization? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, KUILocalization? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            var o = JToken.Load(reader);
            if (o is not null && o.Type != JTokenType.Null)
            {
                // The token's text becomes the key as-is, so an object token yields its JSON text.
                return new KUILocalization(o.ToString());
            }
            return null;
        }
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, KUILocalization? value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // A null localization is written as a JSON null.
            writer.WriteValue(value?.Key);
        }
    }
}
