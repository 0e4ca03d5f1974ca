using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// No tab style is used yet.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TabsStyle
    {
    }
}
