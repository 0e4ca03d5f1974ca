using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// A line through the points, with vertical markers (pivots) at named positions.
    /// </summary>
    [DataContract]
    public class KUILineChart : KUILayoutItem
    {
        [DataMember(Name = "points")]
        public List<KUIPoint>? Points;

        [DataMember(Name = "pivots", EmitDefaultValue = false)]
        public List<LineChartPivot>? PivotSets;

        [DataMember(Name = "tooltip", EmitDefaultValue = false)]
        public bool Tooltip;

        public KUILineChart() : base(SecType.Chart) { }

        public KUILineChart EnableTooltip()
        {
            Tooltip = true;
            return this;
        }
    }
}
