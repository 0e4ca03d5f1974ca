/*
 * Turns the entropy map into a line chart whose points are offset and entropy pairs, with dashed
 * pivots that mark where sections start and end in the file. The chart gets tooltips and the
 * Entropy navigation name.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;
using System.Linq;

namespace CALRIVIO.Parsers.Osx.Model
{
    public partial class KMachoRawData
    {
        /// <summary>
        /// The entropy line over the file, with a start and an end marker for each section that
        /// has bytes in the file (zero-fill sections have no entropy); null when there is no map.
        /// </summary>
        private KUILayoutItem? UIEntropyMap(LocalizationLoader ll, LocalizationMacho loc)
        {
            if (EntropyMap != null && EntropyMap.Count != 0)
            {
                return new KUIList
                {
                    Name = loc.EntropyMap,
                    Style = [ListStyle.ListWithHeader],
                    Content = [
                        new KUILineChart
                        {
                            // Each section with entropy gives two pivots, at Offset and at Offset
                            // + Size, with missing values taken as 0. Pivots are grouped by offset
                            // and only the first one in each group is kept. So if section A ends
                            // at 4096 and section B, listed after it, starts at 4096, only "end A"
                            // is shown. Pivots past the file size are dropped. Without a summary
                            // the limit is 0, so only pivots at offset 0 remain.
                            Points = [.. EntropyMap.Select(x => new KUIPoint { X = x.X, Y = x.E })],
                            PivotSets = [.. (Sections ?? []).Where(x => x.Entropy != null).SelectMany(
                                x => new[] {
                                    (name: x.Name, value: x.Offset ?? 0, isEnd: false),
                                    (name: x.Name, value: (x.Offset ?? 0) + (x.Size ?? 0), isEnd: true)
                                }).GroupBy(x => x.value)
                                .Select(x => x.First())
                                .Where(x => x.value <= (ulong)(Summary?.FileSize ?? 0))
                                .Select(x => new LineChartPivot
                                {
                                    Name = (x.isEnd ? "end" : "start") + " " + x.name,
                                    Value = (float)x.value,
                                    Style = [PivotStyle.Dashed]
                                })]
                        }
                        .EnableTooltip()
                        .WithNavName(loc.Entropy)
                    ]
                }
                    .WithNavKey();
            }
            else
                return null;
        }
    }
}
