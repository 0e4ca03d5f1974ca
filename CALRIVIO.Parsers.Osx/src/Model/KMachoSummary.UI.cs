/*
 * Turns the Mach-O summary fields into one headed list holding a single key/value block, anchored
 * for navigation. Each pair passes null through, so a field the parser could not fill is written
 * with a null value rather than dropped.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;
using System.Linq;

namespace CALRIVIO.Parsers.Osx.Model
{
    public partial class KMachoSummary
    {
        /// <summary>
        /// The summary block: one key/value pair for each summary field, under the Summary title.
        /// Magic and entry point are lowercase hex like the addresses in the tables.
        /// </summary>
        public KUILayoutItem? ToUI(LocalizationMacho loc)
        {
            // WithNavKey gets no key here, so the anchor is the localization key of loc.Summary,
            // or its text when it has none.
            return new KUIList()
            {
                Name = loc.Summary,
                Style = [ListStyle.ListWithHeader],
                Content = [
                    new KUIKeyValue()
                    {
                        // Ten is above the eight pairs below. "x6" pads to at least six hex
                        // digits, so an entry point of 0x1f40 shows as 001f40.
                        ItemsToShow = 10,
                        Content = [
                            new KUIKeyValuePair(loc.MachType, CleanPrimitive(FileType)),
                            new KUIKeyValuePair(loc.Magic, Magic?.ToString("x8")),
                            new KUIKeyValuePair(loc.Arch, CleanPrimitive(Arch)),
                            new KUIKeyValuePair(loc.SelfName, CleanPrimitive(Name)),
                            new KUIKeyValuePair(loc.EntryPoint, EntryPoint?.ToString("x6")),
                            new KUIKeyValuePair(loc.SegmentCount, Segments),
                            new KUIKeyValuePair(loc.Flags, Flags == null ? null : new KUITuple(Flags.Select(CleanPrimitive))),
                            new KUIKeyValuePair(loc.FileSize, new KUIPrimitive(FileSize) { Format = PrimitiveFormat.FileSize })
                        ]
                    }
                ]
            }.WithNavKey();
        }
    }
}
