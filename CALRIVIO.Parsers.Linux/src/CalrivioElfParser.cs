/*
 * Reads an ELF image from a stream and projects it into one KElfRawData model. The model holds
 * header summary fields, segments with the number of sections inside each, and sections with their
 * own entropy. It also holds linker and needed-library names, entry points tagged with the section
 * that contains them, symbols, and a whole-file entropy map. LoadFromStream owns both the
 * ElfParser and the ElfFile and disposes them. So every projection is turned into a list inside
 * ElfRawData while the file is still open.
 */
using ElfInspector;
using ElfInspector.ElfStructs;
using CALRIVIO.Parsers;
using CALRIVIO.Parsers.CommonModel;
using CALRIVIO.Parsers.Linux.Localization;
using CALRIVIO.Parsers.Linux.Model;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Utility;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Collections.Generic;
using System.Linq;

namespace CALRIVIO.Parsers.Linux
{
  public class CalrivioElfParser : AbstractParser
  {
    public CalrivioElfParser(ICalrivioLogger log) : base(log)
    {
    }

    /// <summary>
    /// Source tag passed with every log message written by this parser.
    /// </summary>
    private const string Tag = "CalrivioElfParser";

    private IEnumerable<Elf64Shdr> SectionsBySegment(ElfFile elf, Elf64Phdr seg)
    {
      // A section counts only if it starts and ends inside the segment's file bytes, a section
      // ending exactly at the segment's last byte included; SHT_NOBITS sections with nonzero size
      // can fall outside.
      return elf.Sections.Where(x => x.H.sh_offset >= seg.H.p_offset && x.H.sh_offset < (seg.H.p_offset + seg.H.p_filesz) && (x.H.sh_offset + x.H.sh_size) >= seg.H.p_offset && (x.H.sh_offset + x.H.sh_size) <= (seg.H.p_offset + seg.H.p_filesz));
    }

    private Elf64Shdr SectionByOffset(ElfFile elf, ulong offs)
    {
      // Returns the first section whose byte range [sh_offset, sh_offset + sh_size) holds offs, or
      // null. A section at 0x1000 of size 0x200 covers 0x1000 to 0x11FF, so 0x1200 misses it;
      // zero-size sections never match.
      return elf.Sections.Where(x => offs >= x.H.sh_offset && offs < (x.H.sh_offset + x.H.sh_size)).FirstOrDefault();
    }

    private IEnumerable<KElfSymbol> Symbols(ElfFile elf)
    {
      // Type names lose their prefix, so STT_FUNC becomes FUNC; the last argument is true exactly
      // when the symbol's value is zero.
      return elf.Symbols.Select(x => new KElfSymbol(x.Name, x.Value, x.Type.ToString().Replace("STT_", ""), x.Value == 0));
    }

    private IEnumerable<KElfSegment> ElfSegments(ElfFile elf)
    {
      // The section count calls SectionsBySegment, which scans every section once per segment.
      return elf.Segments.Select(x => new KElfSegment(x.PType.ToString(), x.H.p_offset, x.H.p_vaddr, x.H.p_filesz, SectionsBySegment(elf, x).Count()));
    }

    private IEnumerable<KElfSection> ElfSections(ElfFile elf)
    {
      // SHT_NOBITS sections get false here because they take no bytes in the file; entropy is read
      // from each section's file bytes as the list is built.
      return elf.Sections.Select(x => new KElfSection(x.Name, x.SHType.ToString().Replace("SHT_", ""), x.H.sh_offset, x.H.sh_addr, x.H.sh_size, x.H.sh_flags, x.SHType != ElfConstants.SHT.SHT_NOBITS, SectionEntropy(elf, x)));
    }

    private IEnumerable<string> Linkers(ElfFile elf)
    {
      return elf.Linkers;
    }

    private IEnumerable<string> RefdLibs(ElfFile elf)
    {
      return elf.Needed;
    }

    private IEnumerable<KElfEntry> EntryPoints(ElfFile elf)
    {
      // An entry point whose offset lies in no section gets an empty section name instead of null.
      return elf.EntryPoints.Select(x => new KElfEntry(x.Offs, SectionByOffset(elf, (ulong)x.Offs)?.Name ?? "", x.Type.ToString().Replace("ELF_EPT_", "")));
    }

    private KElfSummary ElfSummary(ElfFile elf)
    {
      return new KElfSummary(elf.SoName,
                             elf.IsElf64,
                             elf.IsElfBE,
                             elf.Machine.ToString().Replace("EM_", ""),
                             elf.OsAbi.ToString(),
                             elf.EType.ToString().Replace("ET_", ""),
                             elf.Segments.Count(),
                             elf.Sections.Count(),
                             (ulong)elf.FileSize
                             );
    }

    private IEnumerable<KEntropyMapPoint> FileEntropy(ElfFile elf)
    {
      // Because this is an iterator, the whole-file buffer is opened on first enumeration and
      // disposed when enumeration ends.
      using (var buf = elf?.GetBuffer(0, elf.FileSize))
      {
        foreach (var x in Entropy.FileEntropy(buf).Select(x => new KEntropyMapPoint(x.Item1, (float)x.Item2)))
        {
          yield return x;
        }
      }
    }

    private double? SectionEntropy(ElfFile elf, Elf64Shdr sect)
    {
      Log.Info(Tag, "Calculating entropy for " + sect.Name);
      using (var s = elf?.GetBuffer((long)sect.H.sh_offset, (long)sect.H.sh_size))
      {
        // Zero-size sections, or a buffer that could not be read, yield null rather than an
        // entropy value.
        if (s == null || s.Length == 0)
        {
          return null;
        }

        // Only the first point's value is used as the entropy of the whole section.
        return Entropy.EntropyForRange(s, s.Length, s.Length, 0L).First().Item2;
      }
    }

    private KElfRawData ElfRawData(ElfFile elf)
    {
      // A null file gives null raw data instead of an empty model.
      if (elf != null)
      {
        return new KElfRawData(ElfSummary(elf),
                              ElfSegments(elf).ToList(),
                              ElfSections(elf).ToList(),
                              Linkers(elf).ToList(),
                              RefdLibs(elf).ToList(),
                              EntryPoints(elf).ToList(),
                              Symbols(elf).ToList(),
                              FileEntropy(elf).ToList());
      }

      return null;
    }

    public override KRawData LoadFromStream(System.IO.Stream s, bool leaveOpen, System.Threading.CancellationToken token)
    {
      KRawData rawData = null;
      Log.Info(Tag, "Loading elf");
      using (var parser = new ElfParser())
      {
        using (var elf = parser.LoadFromStream(s, leaveOpen))
        {
          Log.Info(Tag, "Elf loaded");
          rawData = ElfRawData(elf);
        }
      }

      // Cancellation is checked only after parsing is done, so a cancelled token throws and
      // discards the finished result.
      token.ThrowIfCancellationRequested();
      return rawData;
    }
  }
}
