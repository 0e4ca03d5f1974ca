/*
 * Holds an ELF report: a summary, segment and section tables, linker and needed-library names,
 * entry points, symbols and whole-file entropy points. It turns them into a nested UI layout. The
 * public ToUI loads the ELF localization strings and hands them to the private ToUI, which calls
 * one builder per block in a fixed order. Each builder returns null when its data is null or
 * empty, and those nulls are dropped. Tables take their column headers from each item type's
 * RowHeader, and each row comes from that item's ToTableRow. The entropy chart also reads Sections
 * and Summary to place section boundary markers.
 */
using CALRIVIO.Parsers.CommonModel;
using CALRIVIO.Parsers.Linux.Localization;
using CALRIVIO.Parsers.Utility;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Linux.Model
{
  /// <summary>
  /// The member names are the serialized names. Because EmitDefaultValue is false, null lists are
  /// left out of the output, so a read-back instance can have null fields; the UI builders check
  /// for that.
  /// </summary>
  [DataContract]
  public class KElfRawData : KRawData
  {
    /// <summary>
    /// May be null; ToUI then skips the summary block, and the entropy chart's pivot limit falls
    /// back to zero.
    /// </summary>
    [DataMember(Name = "summary", EmitDefaultValue = false)] public KElfSummary Summary;
    [DataMember(Name = "segments", EmitDefaultValue = false)] public List<KElfSegment> Segments;
    /// <summary>
    /// Besides its own table, this list supplies the start and end markers drawn on the entropy
    /// chart.
    /// </summary>
    [DataMember(Name = "sections", EmitDefaultValue = false)] public List<KElfSection> Sections;
    [DataMember(Name = "linkers", EmitDefaultValue = false)] public List<string> Linkers;
    [DataMember(Name = "refdLibs", EmitDefaultValue = false)] public List<string> RefdLibs;
    [DataMember(Name = "entryPoints", EmitDefaultValue = false)] public List<KElfEntry> EntryPoints;
    [DataMember(Name = "symbols", EmitDefaultValue = false)] public List<KElfSymbol> Symbols;
    [DataMember(Name = "entropyMap", EmitDefaultValue = false)] public List<KEntropyMapPoint> EntropyMap;

    public KElfRawData() { }

    /// <summary>
    /// Stores the given list references as they are, without copying them.
    /// </summary>
    public KElfRawData(KElfSummary summary,
                       List<KElfSegment> segments,
                       List<KElfSection> sections,
                       List<string> linkers,
                       List<string> refdLibs,
                       List<KElfEntry> entrypoints,
                       List<KElfSymbol> symbols,
                       List<KEntropyMapPoint> entropyMap)
    {
      Summary = summary;
      Segments = segments;
      Sections = sections;
      Linkers = linkers;
      RefdLibs = refdLibs;
      EntryPoints = entrypoints;
      Symbols = symbols;
      EntropyMap = entropyMap;
    }

    private KUILayoutItem UISegments(LocalizationLoader ll, LocalizationElf loc)
    {
      // A null or empty list gives null, which ToUI filters out, so no empty spoiler appears.
      if (Segments?.Count() > 0)
      {
        return new KUIList
        {
          Name = loc.Segments,
          Style = [ListStyle.Spoiler],
          Content =
          [
            new KUITable
            {
              // Segment and section tables set ItemsToShow to 10, while the symbol and entry point
              // tables set it to 25.
              Style = [TableStyle.Striped, TableStyle.HasColumnHeaders],
              ItemsToShow = 10
            }
            .AddColumns(new KElfSegment.RowHeader(loc).ToHeader())
            .AddRows(Segments.Select(x => x.ToTableRow(loc)).ToArray())
          ]
        }
        .WithNavKey();
      }
      return null;
    }

    private KUILayoutItem UISections(LocalizationLoader ll, LocalizationElf loc)
    {
      // Same rule as segments: a null or empty list produces no block.
      if (Sections?.Count() > 0)
      {
        return new KUIList
        {
          Name = loc.Sections,
          Style = [ListStyle.Spoiler],
          Content =
          [
            new KUITable
            {
              Style = [TableStyle.Striped, TableStyle.HasColumnHeaders],
              ItemsToShow = 10
            }
            .AddColumns(new KElfSection.RowHeader(loc).ToHeader())
            .AddRows(Sections.Select(x => x.ToTableRow(loc)).ToArray())
          ]
        }
        .WithNavKey();
      }
      return null;
    }

    private KUILayoutItem UILinkers(LocalizationLoader ll, LocalizationElf loc)
    {
      if (Linkers?.Count() > 0)
      {
        // The cast to KUIVal makes the projected list match the Content element type; each name
        // goes through CleanupString first.
        return new KUIList
        {
          Name = loc.Linkers,
          Style = [ListStyle.Spoiler ],
          Content = Linkers.Select(x => (KUIVal)new KUIPrimitive(CleanupString(x))).ToList()
        }
        .WithNavKey();
      }
      return null;
    }

    private KUILayoutItem UIRefdLibs(LocalizationLoader ll, LocalizationElf loc)
    {
      if (RefdLibs?.Count() > 0)
      {
        return new KUIList
        {
          Name = loc.RefdLibs,
          Style = [ ListStyle.Spoiler ],
          Content = RefdLibs.Select(x => (KUIVal)new KUIPrimitive(CleanupString(x))).ToList()
        }
        .WithNavKey();
      }
      return null;
    }

    private KUILayoutItem UIImports(LocalizationLoader ll, LocalizationElf loc)
    {
      // The check is on all symbols, so if every symbol is an export this still shows an import
      // table with no rows, and the same holds for exports.
      if ((Symbols?.Count() ?? 0) > 0)
      {
        // Only symbols flagged External become import rows; the parser sets that flag when a
        // symbol's value is zero.
        return new KUIList
        {
          Name = loc.Imports,
          Style = [ListStyle.Spoiler],
          Content =
          [
            new KUITable
            {
              Style = [TableStyle.Striped, TableStyle.HasColumnHeaders],
              ItemsToShow = 25
            }
            .AddColumns(new KElfSymbol.RowHeaderImport(loc).ToHeader())
            .AddRows(Symbols.Where(x => x.External).Select(x => x.ToTableRowImport(loc)).ToArray())
          ]
        }
        .WithNavKey();
      }
      return null;
    }

    private KUILayoutItem UIExports(LocalizationLoader ll, LocalizationElf loc)
    {
      if ((Symbols?.Count() ?? 0) > 0)
      {
        // Exports are the complement of imports, so each symbol appears in exactly one of the two
        // tables.
        return new KUIList
        {
          Name = loc.Exports,
          Style = [ListStyle.Spoiler],
          Content =
          [
            new KUITable
            {
              Style = [TableStyle.Striped, TableStyle.HasColumnHeaders],
              ItemsToShow = 25
            }
            .AddColumns(new KElfSymbol.RowHeaderExport(loc).ToHeader())
            .AddRows(Symbols.Where(x => !x.External).Select(x => x.ToTableRowExport(loc)).ToArray())
          ]
        }
        .WithNavKey();
      }
      return null;
    }

    private KUILayoutItem UIEntrypoints(LocalizationLoader ll, LocalizationElf loc)
    {
      // Rows keep the parser's entry point order, and each offset is rendered as six-digit hex by
      // KElfEntry.
      if ((EntryPoints?.Count() ?? 0) > 0)
      {
        return new KUIList
        {
          Name = loc.Entrypoints,
          Style = [ListStyle.Spoiler],
          Content =
          [
            new KUITable
            {
              Style = [TableStyle.Striped, TableStyle.HasColumnHeaders],
              ItemsToShow = 25
            }
            .AddColumns(new KElfEntry.RowHeader(loc).ToHeader())
            .AddRows(EntryPoints.Select(x => x.ToTableRow(loc)).ToArray())
          ]
        }
        .WithNavKey();
      }
      return null;
    }

    private KUILayoutItem UIEntropyMap(LocalizationLoader ll, LocalizationElf loc)
    {
      if (EntropyMap?.Count() > 0)
      {
        // Pivots come from each present section's start (Offset) and end (Offset + Size), in list
        // order. Pivots at the same offset collapse to the first one. Example: .text at 4096 with
        // size 512, followed by .fini at 4608, gives "start .text" at 4096 and "end .text" at
        // 4608; the "start .fini" at 4608 is dropped. Pivots beyond the file size are removed, and
        // a null Summary keeps only pivots at offset 0.
        return new KUIList
        {
          Name = loc.EntropyMap,
          Style = [ListStyle.Spoiler, ListStyle.FitToPage],
          Content =
          [
            new KUILineChart
            {
              // Sections is dereferenced without a null check, so the chart assumes the section
              // list is present whenever an entropy map is.
              Points = [.. EntropyMap.Select(x => new KUIPoint { X = x.X , Y = x.E })],
              PivotSets = [.. Sections.Where(x => x.Present).SelectMany(
                x => new[] {
                  (name: x.Name, value: x.Offset, isEnd: false),
                  (name: x.Name, value: x.Offset + x.Size, isEnd: true)
                }).GroupBy(x => x.value)
                .Select(x => x.First())
                .Where(x => x.value <= (Summary?.FileSize ?? 0))
                .Select(x => new LineChartPivot
                {
                  Name = (x.isEnd ? "end" : "start") + " " + x.name,
                  Value = (float)x.value,
                  Style = [PivotStyle.Dashed]
                })]
            }
            .EnableTooltip()
          ]
        }
        .WithNavKey();
      }
      return null;
    }

    private KUIList ToUI(LocalizationLoader ll, LocalizationElf loc)
    {
      // Sub-items that returned null are removed so only populated blocks are shown, in the fixed
      // order listed.
      var result = new KUIList
      {
        Name = loc.InfoHeader,
        Style = [ListStyle.Spoiler, ListStyle.FixHugeContent],
        Content = (new List<KUIVal>
                    {
                      Summary?.ToUI(ll),
                      UISegments(ll, loc),
                      UISections(ll, loc),
                      UILinkers(ll, loc),
                      UIRefdLibs(ll, loc),
                      UIEntrypoints(ll, loc),
                      UIImports(ll, loc),
                      UIExports(ll, loc),
                      UIEntropyMap(ll, loc)
                    }).Where(x => x != null)
                      .ToList()
      };

      return result.WithNavKey();
    }

    /// <summary>
    /// Fetches the LocalizationElf strings through the loader and passes both the loader and the
    /// strings to the builders.
    /// </summary>
    public override KUIList ToUI(LocalizationLoader ll) => ToUI(ll, ll.Load<LocalizationElf>());
  }
}
