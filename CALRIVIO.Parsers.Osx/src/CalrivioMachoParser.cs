/*
 * Converts a Mach-O binary read from a stream into the parser's raw-data model. LoadFromStream has
 * MachoInspector's MachoParser load the stream, then passes a thin file to MachoData or a fat file
 * to FatData. FatData runs MachoData on each child that is a MachoFile and drops the rest.
 * MachoData builds one record from small projection helpers covering summary, signature, segments,
 * sections, libraries, symbols, imports, exports, load commands and entropy. It materializes each
 * with ToList while the parser and file are still undisposed. Certificates are described by their
 * fields plus a lowercase hex SHA-1 of their encoded form.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using CALRIVIO.Parsers.CommonModel;
using MachoInspector;
using MachoInspector.FileTypes;
using MachoInspector.MachoStructs;
using MachoInspector.MachoStructs.Sign;
using CALRIVIO.Parsers.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CALRIVIO.Parsers.Osx.Model;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.Parsers.Utility;
using MachoInspector.Plist;
using CALRIVIO.Parsers.Osx.Localization;

namespace CALRIVIO.Parsers.Osx;

public class CalrivioMachoParser : AbstractParser
{
   private const string Tag = nameof(CalrivioMachoParser);

   public CalrivioMachoParser(ICalrivioLogger log) : base(log)
   {
   }

   /// <summary>
   /// One symbol record per symbol; a null file or symbol list gives null, which MachoData passes
   /// on as a null list.
   /// </summary>
   private IEnumerable<KMachoSymbol> Symbols(MachoFile mf) =>
      mf?.Symbols?
         .Select(x =>
            new KMachoSymbol(
               x.Name,
               x.NValue,
               x.External));

   /// <summary>
   /// Imports with no resolved symbol are skipped, and Distinct drops duplicate KMachoImport values
   /// by that type's equality, so an import repeated in the table is listed once.
   /// </summary>
   private IEnumerable<KMachoImport> Imports(MachoFile mf) =>
      mf?.Imports?
         .Where(x => x.Symbol != null)
         .Select(x =>
            new KMachoImport(
               x.Symbol.Library?.Name,
               x.Symbol.SymbolName))
         .Distinct();

   /// <summary>
   /// The comparison with false is also false when mf is null, so both a missing file and an export
   /// table flagged as corrupted yield null instead of partial exports.
   /// </summary>
   private IEnumerable<KMachoExport> Exports(MachoFile mf) =>
      mf?.ExportsCorrupted == false
         ? mf?.Exports?
               .Select(x =>
                  new KMachoExport(
                     x.Name,
                     x.ImageOffset))
         : null;

   /// <summary>
   /// Flattens the sections of every segment in segment order, and each section's entropy is
   /// computed by reading its bytes through SectionEntropy as the list is built.
   /// </summary>
   private IEnumerable<KMachoSection> Sections(MachoFile mf)
   {
      return
         mf?.Segments?
            .SelectMany(x => x.Sections)
            .Select(ToSection);


      KMachoSection ToSection(SectionInfo x)
      {
         var entropy =
            SectionEntropy(x);
         return
            new KMachoSection(
               x.SectName,
               x.Segment.Name,
               x.Offset,
               x.Addr,
               x.Size,
               entropy);
      }
   }

   private IEnumerable<KMachoSegment> Segments(MachoFile mf) =>
      mf?.Segments?
         .Select(x =>
            new KMachoSegment(
               x.Name,
               x.FileOff,
               x.FileSize,
               x.VmAddr,
               x.VmSize,
               x.NSects));

   private IEnumerable<string> RefdLibs(MachoFile mf) =>
      mf?.Dylibs?
         .Select(x => x.Name);

   /// <summary>
   /// Lists the name of each enum value whose bits are all set in flags, so flags with two known
   /// bits set yield two names; if the enum defines a zero value, HasFlag makes it appear every
   /// time.
   /// </summary>
   private IEnumerable<string> Flags(MachoFlags flags) =>
      Enum.GetValues<MachoFlags>()
         .Where(x =>
            flags.HasFlag(x))
         .Select(x =>
            x.ToString());

   /// <summary>
   /// Preferred subject attributes, listed in priority order for picking a short certificate name.
   /// </summary>
   private static DerObjectIdentifier[] ShortNameAttributes =
      { X509Name.CN, X509Name.O, X509Name.OU, X509Name.C };

   /// <summary>
   /// Enum names lose their Mach-O prefixes for display, so a file type named MH_EXECUTE is shown
   /// as EXECUTE and a CPU type named CPU_TYPE_X86_64 as X86_64.
   /// </summary>
   private KMachoSummary MachoSummary(MachoFile mf) =>
      mf != null
         ? new KMachoSummary(
               mf.Header.FileType.ToString().Replace("MH_", ""),
               mf.Header.Magic,
               mf.Header.CpuType.ToString().Replace("CPU_TYPE_", ""),
               mf.SelfDylib?.Name,
               mf.EntryPoint,
               mf.Segments?.Count,
               Flags(mf.Header.Flags).ToList(),
               mf.FileSize)
         : null;

   // ReSharper disable once InconsistentNaming
   private string ShortName(X509Name n)
   {
      // The first non-empty attribute wins, so a subject with both CN and O shows only the CN.
      var names =
         ShortNameAttributes
            .Select(x =>
               n?.GetValueList(x).FirstOrDefault()).Where(x =>
                  !string.IsNullOrEmpty(x));

      return
         names.FirstOrDefault() ?? n?.ToString();
   }

   /// <summary>
   /// A null Cert flows through GetSha1 and ConvertHash as null, and ShortName returns null for a
   /// null subject, so a chain entry without a parsed certificate still produces a record.
   /// </summary>
   private KMachoCert MachoCert(SigInfo cert) =>
      new KMachoCert(
         cert.Valid,
         cert.SelfSigned,
         cert.Cert?.Version,
         cert.Cert?.NotBefore,
         cert.Cert?.NotAfter,
         cert.Cert?.SerialNumber.ToString(),
         ConvertHash(GetSha1(cert.Cert?.GetEncoded())),
         ShortName(cert.Cert?.SubjectDN),
         cert.Cert?.SubjectDN?.ToString(),
         cert.Cert?.IssuerDN?.ToString());

   /// <summary>
   /// An empty certificate chain is stored as null rather than an empty list, so consumers cannot
   /// tell it apart from a missing chain.
   /// </summary>
   private IEnumerable<KMachoSignedData> SignedData(MachoSignature sig) =>
      sig?.Signatures
         .Select(x =>
            new KMachoSignedData(
               x.Valid,
               x.Chain.Length == 0
                  ? null
                  : x.Chain.Select(y =>
                     MachoCert(y)).ToList()));

   /// <summary>
   /// Entitlements are returned only when the plist was parsed as XML, and any other plist form
   /// gives null.
   /// </summary>
   private string EntitlementsXml(MachoSignature sig) =>
      sig?.Entitlements?.FileType == PlistFileType.XmlFile
         ? sig.Entitlements.Xml?.ToString()
         : null;

   /// <summary>
   /// Returns null when the file has no signature block, which leaves the signature part of the
   /// record empty.
   /// </summary>
   private KMachoSigBlock MachoSig(MachoFile mf) =>
      mf?.SigBlock is { } x
         ? new KMachoSigBlock(
            EntitlementsXml(x),
            SignedData(x)?.ToList())
         : null;

   /// <summary>
   /// A null file makes the comparison false as well, so both a null file and zero load commands
   /// give null instead of an empty list.
   /// </summary>
   private IEnumerable<KMachoLoadCommand> LoadCommands(MachoFile mf) =>
      mf?.LoadCommands.Count > 0
         ? mf.LoadCommands
            .Select(x =>
               new KMachoLoadCommand(
                  x.Command.Cmd.ToString(),
                  x.Offset,
                  x.Command.CmdSize))
         : null;

   private IEnumerable<KEntropyMapPoint> FileEntropy(OsxFile osx)
   {
      // The whole file is read into one buffer, and the using disposes it only after the iterator
      // has been fully enumerated.
      using var buf = osx?.GetBuffer(0, osx.FileSize);
      // This is a lazy iterator, so the buffer is read only when the caller enumerates it, and
      // MachoData does that at once with ToList.
      foreach (var x in Entropy.FileEntropy(buf).Select(x => new KEntropyMapPoint
                  (x.Item1, (Single)x.Item2)))
         yield return x;
   }

   private Double? SectionEntropy(SectionInfo sect)
   {
      Log.Info(Tag, "Calculating entropy for " + sect?.SectName);
      using var buf = sect?.GetBuffer();
      // A section with no bytes in the file gives null entropy rather than a value for an empty
      // range.
      if (buf == null  || buf.Length == 0)
      {
         return null;
      }

      // The window size equals the buffer length, so exactly one value covers the whole section.
      return Entropy.EntropyForRange(buf, buf.Length, buf.Length, 0L).First().Item2;
   }

   private KMachoRawData MachoData(MachoFile mf) =>
      mf != null
         ? new KMachoRawData(
            MachoSummary(mf),
            MachoSig(mf),
            Segments(mf)?.ToList(),
            Sections(mf)?.ToList(),
            RefdLibs(mf)?.ToList(),
            Symbols(mf)?.ToList(),
            Imports(mf)?.ToList(),
            Exports(mf)?.ToList(),
            LoadCommands(mf)?.ToList(),
            FileEntropy(mf).ToList())
         : null;

   /// <summary>
   /// Children that are not MachoFile become null through the as cast, MachoData returns null for
   /// them, and the Where removes them, so the list holds only thin Mach-O slices.
   /// </summary>
   private KFatRawData FatData(FatFile ff) =>
      ff != null
         ? new KFatRawData(
            ff.Children.Select(x =>
               MachoData(x.File as MachoFile)).Where(x => x != null).ToList())
         : null;

   /// <summary>
   /// The loader and the loaded file are disposed when this method returns, after MachoData or
   /// FatData has copied everything into lists, and leaveOpen is handed to the loader unchanged.
   /// </summary>
   public override KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token)
   {
      KRawData data = null;
      using var mp =
         new MachoParser();
      using var osx =
         mp.LoadFromStream(s, leaveOpen);
      if (osx is MachoFile mf)
      {
         data = MachoData(mf);
      }
      else if (osx is FatFile ff)
      {
         data = FatData(ff);
      }
      else
      {
         // Only thin and fat Mach-O containers are handled; anything else the loader returns is
         // rejected.
         throw new NotImplementedException($"Unknown file {osx}");
      }

      return
         data;
   }

   /// <summary>
   /// A null input returns null, so a certificate without encoded bytes gets a null fingerprint
   /// instead of an exception.
   /// </summary>
   private byte[] GetSha1(byte[] data)
   {
      if (data == null)
      {
         return null;
      }

      using var sha = SHA1.Create();
      return sha.ComputeHash(data);
   }

   private string ConvertHash(byte[] hash)
   {
      if (hash == null)
      {
         return null;
      }
      var sb =
         new StringBuilder(hash.Length * 2);
      for (var i = 0; i < hash.Length; i++)
      {
         // Two lowercase hex digits per byte, so a 20-byte SHA-1 becomes a 40-character string.
         sb.AppendFormat("{0:x2}", hash[i]);
      }

      return
         sb.ToString();
   }
}
