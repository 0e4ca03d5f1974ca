/*
 * Gathers the results parsed from one input (summary, signature block, segments, sections,
 * referenced libraries, symbols, imports, exports, load commands and an entropy map) and renders
 * them as one nested UI list. ToUI calls one builder per part, and each builder returns null when
 * its data is null or empty; those nulls are filtered out so only populated parts are shown. The
 * tabular parts pair each item type's RowHeader with its ToTableRow.
 */
using CALRIVIO.Parsers.CommonModel;
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public partial class KMachoRawData : KRawData
    {
        public KMachoRawData()
        {
        }

        /// <summary>
        /// Stores each argument as given, without checks, keeping the passed list references.
        /// </summary>
        public KMachoRawData(KMachoSummary summary, KMachoSigBlock sig, List<KMachoSegment> segments, List<KMachoSection> sections,
            List<string> refdLibs, List<KMachoSymbol> symbols, List<KMachoImport> imports, List<KMachoExport> exports,
            List<KMachoLoadCommand> loadCommands, List<KEntropyMapPoint> entropyMap)
        {
            Summary = summary;
            Signature = sig;
            Segments = segments;
            Sections = sections;
            RefdLibs = refdLibs;
            Symbols = symbols;
            Imports = imports;
            Exports = exports;
            LoadCommands = loadCommands;
            EntropyMap = entropyMap;
        }

        [DataMember(Name = "summary", EmitDefaultValue = false)]
        public KMachoSummary? Summary;

        [DataMember(Name = "signature", EmitDefaultValue = false)]
        public KMachoSigBlock? Signature;

        [DataMember(Name = "segments", EmitDefaultValue = false)]
        public List<KMachoSegment>? Segments;

        [DataMember(Name = "sections", EmitDefaultValue = false)]
        public List<KMachoSection>? Sections;

        [DataMember(Name = "refdLibs", EmitDefaultValue = false)]
        public List<string>? RefdLibs;

        [DataMember(Name = "symbols", EmitDefaultValue = false)]
        public List<KMachoSymbol>? Symbols;

        [DataMember(Name = "imports", EmitDefaultValue = false)]
        public List<KMachoImport>? Imports;

        [DataMember(Name = "exports", EmitDefaultValue = false)]
        public List<KMachoExport>? Exports;

        [DataMember(Name = "loadCommands", EmitDefaultValue = false)]
        public List<KMachoLoadCommand>? LoadCommands;

        /// <summary>
        /// Omitted from serialized output when null, like the other collections.
        /// </summary>
        [DataMember(Name = "entropyMap", EmitDefaultValue = false)]
        public List<KEntropyMapPoint> EntropyMap;

        /// <summary>
        /// Returns null for a null or empty list so ToUI drops the part; otherwise it returns a
        /// headed list holding one striped, compact table with one row per segment, in list order.
        /// </summary>
        private KUILayoutItem? UISegments(LocalizationLoader ll, LocalizationMacho loc)
        {
            if (Segments != null && Segments.Count != 0)
            {
                return new KUIList
                {
                    Name = loc.Segments,
                    Style = [ListStyle.ListWithHeader],
                    Content = [
                        new KUITable() { 
                            // ItemsToShow is 10 here and for sections and load commands, but 25
                            // for imports and exports.
                            Style = new HashSet<TableStyle> { TableStyle.Striped, TableStyle.Small }, 
                            ItemsToShow = 10 }
                                .AddColumns(new KMachoSegment.RowHeader(loc).ToHeader())
                                .AddRows(Segments.Select(x => x.ToTableRow(loc)).ToArray())]
                }
                    .WithNavKey();
            }
            else
                return null;
        }

        private KUILayoutItem? UISections(LocalizationLoader ll, LocalizationMacho loc)
        {
            // Same shape as the segments part, built from Sections.
            if (Sections != null && Sections.Count != 0)
            {
                return new KUIList
                {
                    Name = loc.Sections,
                    Style = [ListStyle.ListWithHeader],
                    Content = [
                        new KUITable() { 
                            Style = new HashSet<TableStyle> { TableStyle.Striped, TableStyle.Small }, 
                            ItemsToShow = 10 }
                                .AddColumns(new KMachoSection.RowHeader(loc).ToHeader())
                                .AddRows(Sections.Select(x => x.ToTableRow(loc)).ToArray())]
                }
                    .WithNavKey();
            }
            else
                return null;
        }

        private KUILayoutItem? UIRefdLibs(LocalizationLoader ll, LocalizationMacho loc)
        {
            // Each library string is cleaned and shown as a plain entry, not as a table.
            if (RefdLibs != null && RefdLibs.Count != 0)
            {
                return new KUIList()
                {
                    Name = loc.RefdLibs,
                    Style = [ListStyle.ListWithHeader],
                    Content = RefdLibs.Select(x => (KUIVal)new KUIPrimitive(CleanupString(x))).ToList()
                }.WithNavKey();
            }
            else
                return null;
        }

        private KUILayoutItem? UIImports(LocalizationLoader ll, LocalizationMacho loc)
        {
            // The null-conditional count treats a null list as zero, so null and empty both skip
            // the part; the Imports! below relies on this check.
            if (((Imports?.Count) ?? 0) != 0)
            {
                return new KUIList
                {
                    Name = loc.Imports,
                    Style = [ListStyle.ListWithHeader],
                    Content = [
                            new KUITable() {
                                Style = new HashSet<TableStyle> { TableStyle.Striped, TableStyle.Small }, 
                                ItemsToShow = 25 }
                                .AddColumns(new KMachoImport.RowHeader(loc).ToHeader())
                                .AddRows(Imports!.Select(x => x.ToTableRow(loc)).ToArray())]
                }
                    .WithNavKey();

            }
            else
                return null;
        }

        private KUILayoutItem? UIExports(LocalizationLoader ll, LocalizationMacho loc)
        {
            // Same test as for imports: null or empty Exports yields null.
            if (((Exports?.Count) ?? 0) != 0)
            {
                return new KUIList
                {
                    Name = loc.Exports,
                    Style = [ListStyle.ListWithHeader],
                    Content = [
                           new KUITable() {
                               Style = new HashSet<TableStyle> { TableStyle.Striped, TableStyle.Small }, 
                               ItemsToShow = 25 }
                            .AddColumns(new KMachoExport.RowHeaderExport(loc).ToHeader())
                            .AddRows(Exports!.Select(x => x.ToTableRowExport(loc)).ToArray())]
                }
                    .WithNavKey();
            }
            else
                return null;
        }

        private KUILayoutItem? UILoadCommands(LocalizationLoader ll, LocalizationMacho loc)
        {
            // Same shape as the segments part, built from LoadCommands.
            if (LoadCommands != null && LoadCommands.Count != 0)
            {
                return new KUIList
                {
                    Name = loc.LoadCommands,
                    Style = [ListStyle.ListWithHeader],
                    Content = [
                        new KUITable() { 
                            Style = new HashSet<TableStyle> { TableStyle.Striped, TableStyle.Small }, 
                            ItemsToShow = 10 }
                                .AddColumns(new KMachoLoadCommand.RowHeader(loc).ToHeader())
                                .AddRows(LoadCommands.Select(x => x.ToTableRow(loc)).ToArray())]
                }
                    .WithNavKey();

            }
            else
                return null;
        }


        /// <summary>
        /// As root, the list gets the InfoHeader caption and the ListWithHeader style. Otherwise it
        /// gets an empty name and only the Expanded style.
        /// </summary>
        public KUIList ToUI(LocalizationLoader ll, LocalizationMacho loc, bool isRoot)
        {
            var result = new KUIList()
            {
                Name = isRoot ? loc.InfoHeader : ""
            };
            result.Style = isRoot ? [ListStyle.ListWithHeader, ListStyle.Expanded] : [ListStyle.Expanded];

            // This is the display order, where load commands come before imports and exports,
            // unlike the field order. A null Summary or Signature and any builder result of null
            // are removed by the Where filter, so the content holds only present parts and may be
            // empty.
            result.Content = new List<KUIVal?>() {
                    Summary?.ToUI(ll),  
                    Signature?.ToUI(ll),
                    UISegments(ll, loc),
                    UISections(ll, loc),
                    UIRefdLibs(ll, loc),
                    UILoadCommands(ll, loc),
                    UIImports(ll, loc),
                    UIExports(ll, loc),
                    UIEntropyMap(ll, loc) }
                .Where(x => x != null)
                .Select(x => x!)
                .ToList();

            return result.WithNavKey();
        }

        /// <summary>
        /// Loads the localization and renders the data as the root list.
        /// </summary>
        public override KUIList ToUI(LocalizationLoader ll)
        {
            return ToUI(ll, ll.Load<LocalizationMacho>(), true);
        }
    }
}
