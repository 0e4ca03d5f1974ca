using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// A named marker at an x position of a line chart.
    /// </summary>
    [DataContract]
    public class LineChartPivot
    {
        [DataMember(Name = "name")]
        public string? Name;

        [DataMember(Name = "value")]
        public float Value;

        [DataMember(Name = "style", EmitDefaultValue = false)]
        public HashSet<PivotStyle>? Style;
    }
}
