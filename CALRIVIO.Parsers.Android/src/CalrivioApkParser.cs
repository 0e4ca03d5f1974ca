/*
 * Reads an APK from a stream and turns it into a KApkRawData made of certificate details, a
 * manifest summary and the bundled DEX and ELF files. The same stream is handed to three readers
 * in turn: ApkParser for the manifest and components, ApkVerify for the signature, then a
 * ZipArchive whose entries are sniffed by their first four bytes. Matching entries are copied into
 * a length-bounded buffer and passed to CalrivioDexParser or CalrivioElfParser. A missing manifest
 * is fatal, while signature and per-entry failures are only logged and leave the rest of the
 * result intact.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using ApkVerifier;
using CommonZip.Zip;
using CALRIVIO.Parsers.Android.Model;
using CALRIVIO.Parsers.Linux;
using CALRIVIO.Parsers.Linux.Model;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout.Model;
using ManifestNet;
using ManifestNet.Components;
using ManifestNet.Resources;

namespace CALRIVIO.Parsers.Android;

public class CalrivioApkParser : AbstractParser
{
    private const string Tag = "CalrivioApkParser";

    public CalrivioApkParser(ICalrivioLogger log) : base(log)
    {
    }

    /// <summary>
    /// Any attribute that is not a usable number becomes -1, so VersionCode, MinSdk and TargetSdk
    /// report a missing value as -1 and never as null. For example, "42" gives 42, while "abc", a
    /// null string or another value type gives -1.
    /// </summary>
    private static long AttrToLong(ResValue attr)
    {
        var val = -1L;
        if (attr == null) return val;
        if (attr is IntValue iVal) val = iVal.Val;
        else if (attr is StringValue sVal)
        {
            if (sVal.Str is null || !long.TryParse(sVal.Str, out val)) val = -1L;
        }

        return val;
    }

    /// <summary>
    /// A reference label is resolved in every language, and each result is keyed by the lowercased
    /// first two letters of its language, so "en-US" becomes "en". A language shorter than two
    /// characters maps to "", and later values with the same two-letter key overwrite earlier ones.
    /// A plain string label is stored under "".
    /// </summary>
    public Dictionary<string, string> GetLabels(Component comp)
    {
        var labels = new Dictionary<string, string>();
        var label = comp.Node?.GetAttr("android", "label");
        if (label != null)
        {
            if (label.Value is RefValue refVal)
            {
                var vals = refVal.GetAllLangValues(null, null);
                if (vals != null)
                    foreach (var value in vals)
                    {
                        if (value is not null)
                        {
                            var lang = value.Lang.Length < 2 ? "" : value.Lang.Substring(0, 2).ToLower();
                            if (value.Val is StringValue sVal) labels[lang] = sVal.Str;
                        }
                    }
            }
            else if (label.Value is StringValue sVal) labels[""] = sVal.Str;
        }

        // Drops entries whose string was null, so callers only see real text.
        return labels.Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Returns an empty sequence when there is no manifest or the root has no children, and skips
    /// permission nodes that have no name.
    /// </summary>
    private IEnumerable<string> Permissions(ApkInfo apk)
    {
        return apk.AndroidManifest?.Root.Children?
                          .Where(x => x.Name == "uses-permission")
                          .Select(x => x.GetAttr("android", "name")?.Value?.ToString())
                          .Where(x => x != null)
               ?? [];
    }

    private IEnumerable<KApkCompInfo> Components(ApkInfo apk)
    {
        // Components without a name come back null from GetComponent and are filtered out here.
        return
            apk.Components.Select(x => GetComponent(apk, x))
               .Where(x => x != null);
    }

    private ManifestNode Sdk(ApkInfo apk)
    {
        return apk.AndroidManifest?.Root.Children?.FirstOrDefault(x => x.Name == "uses-sdk");
    }

    private string VersionName(ApkInfo apk)
    {
        // Carriage returns and line feeds are turned into literal "\r" and "\n" so the version
        // name stays on one line.
        return apk?.AndroidManifest?.Root.GetAttr("android", "versionName")?.Value?.ToString()
                  .Replace("\r", "\\r").Replace("\n", "\\n");
    }

    private long? VersionCode(ApkInfo apk)
    {
        return AttrToLong(apk.AndroidManifest?.Root.GetAttr("android", "versionCode")?.Value);
    }

    private long? MinSdk(ApkInfo apk)
    {
        return AttrToLong(Sdk(apk)?.GetAttr(null, "minSdkVersion")?.Value);
    }

    private long? TargetSdk(ApkInfo apk)
    {
        return AttrToLong(Sdk(apk)?.GetAttr(null, "targetSdkVersion")?.Value);
    }

    private KApkCompInfo GetComponent(ApkInfo apk, Component component)
    {
        var name = component.Name;
        if (name == null) return null;
        // Maps the library's component kinds onto the model's kinds, and any value not listed
        // falls back to UNKNOWN.
        var type = component.Type switch
        {
            ComponentType.UNKNOWN => CompType.UNKNOWN,
            ComponentType.APPLICATION => CompType.APPLICATION,
            ComponentType.ACTIVITY => CompType.ACTIVITY,
            ComponentType.RECEIVER => CompType.RECEIVER,
            ComponentType.SERVICE => CompType.SERVICE,
            ComponentType.PROVIDER => CompType.PROVIDER,
            ComponentType.ACTIVITY_ALIAS => CompType.ACTIVITY_ALIAS,
            _ => CompType.UNKNOWN
        };
        // Only activities and activity aliases are checked for being the main entry point, and
        // every other kind is reported as not main.
        var main = (type == CompType.ACTIVITY || type == CompType.ACTIVITY_ALIAS) && apk.IsMainActivity(component);

        return new KApkCompInfo(type, name,
            component.IntentFilters.Select(x =>
                    new KApkIntentFilter(x.Acts.ToList(), x.Cats.ToList(), x.Priority)
            ).ToList(),
            GetLabels(component), main);
    }

    private IEnumerable<KApkBundledFileDex> DexFiles(List<(string, KDexRawData)> dexs)
    {
        // Entries at the archive root, with no '/', come first and are then sorted by name, so
        // "classes.dex" and "classes2.dex" precede "assets/x.dex".
        return dexs
               .OrderBy(x => x.Item1.Contains('/') ? 1 : 0).ThenBy(x => x.Item1)
               .Select(x => new KApkBundledFileDex(x.Item1, x.Item2));
    }

    private IEnumerable<KApkBundledFileElf> ElfFiles(List<(string, KElfRawData)> elfs)
    {
        return elfs
               .OrderBy(x => x.Item1.Contains('/') ? 1 : 0).ThenBy(x => x.Item1)
               .Select(x => new KApkBundledFileElf(x.Item1, x.Item2));
    }

    private KApkCert ApkCert(ApkVerifyResult ar)
    {
        // With no verify result or no best signature every certificate field is null and validity
        // is false. Frosting counts as valid only when it is present and marked valid.
        var sig = ar?.BestSig?.VerifyResult;
        return new KApkCert(ar?.Frosting != null && ar.Frosting.Valid,
            sig?.Valid ?? false,
            sig?.Version,
            sig?.NotBefore,
            sig?.NotAfter,
            sig?.SerialNumber,
            ConvertHash(GetSha1(sig?.GetEncoded())),
            sig?.SubjectDN?.ToString(),
            sig?.IssuerDN?.ToString());
    }

    private KApkManSummary ApkSummary(ApkInfo apk)
    {
        return new KApkManSummary(
            apk.Package,
            VersionCode(apk),
            VersionName(apk),
            MinSdk(apk),
            TargetSdk(apk));
    }

    private string ManifestToString(ManifestXml xml)
    {
        if (xml is null) return null;

        var sb = new StringBuilder();
        // CheckCharacters is off so characters that are not legal in XML are written out instead
        // of throwing, and the output is indented with no XML declaration.
        using (var writer = XmlWriter.Create(sb, new XmlWriterSettings
               {
                   Encoding = Encoding.UTF8,
                   CheckCharacters = false,
                   Indent = true,
                   OmitXmlDeclaration = true
               }))
        {
            xml.Xml.Save(writer);
        }

        return sb.ToString();
    }

    private KApkManifest ApkManifest(ApkInfo apk)
    {
        return new KApkManifest(
            ApkSummary(apk),
            Permissions(apk).ToList(),
            Components(apk).ToList(),
            ManifestToString(apk.AndroidManifest)
        );
    }

    private KApkBundledFiles ApkFiles(List<(string, KDexRawData)> dexs, List<(string, KElfRawData)> elfs)
    {
        return new KApkBundledFiles(
            DexFiles(dexs).ToList(),
            ElfFiles(elfs).ToList()
        );
    }

    private KApkRawData ApkData(ApkInfo apk, ApkVerifyResult ar, List<(string, KDexRawData)> dexs,
        List<(string, KElfRawData)> elfs)
    {
        // Returns null without an ApkInfo, though LoadFromStream throws before reaching this in
        // that case.
        if (apk != null)
            return new KApkRawData(
                ApkCert(ar),
                ApkManifest(apk),
                ApkFiles(dexs, elfs)
            );

        return null;
    }

    public override KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token)
    {
        var dexs = new List<(string, KDexRawData)>();
        var elfs = new List<(string, KElfRawData)>();
        ApkVerifyResult sig = null;
        Log.Info(Tag, "Loading apk");
        ApkInfo apk;
        // The manifest parser is disposed before the signature check and the zip scan read the
        // same stream.
        using (var apkParser = new ApkParser())
        {
            apk = apkParser.LoadFromStream(s, true, true);
        }

        if (apk?.AndroidManifest == null)
        {
            Log.Error(Tag, "Failed loading manifest");
            throw new UnknownFormatException($"No manifest in zip file");
        }

        Log.Info(Tag, "Loading signature");
        // A signature failure is not fatal: sig stays null and ApkCert then reports an invalid,
        // empty certificate.
        try
        {
            sig = LoadSig(s);
        }
        catch (Exception ex)
        {
            Log.Warning(Tag, "Failed loading signature", ex);
        }

        Log.Info(Tag, "Signature loaded");

        // leaveOpen decides whether closing the archive also closes the caller's stream.
        using (var archive = new ZipArchive(s, ZipArchiveMode.Read, leaveOpen))
        {
            foreach (var e in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                byte[] magic = null;
                // An entry whose header cannot be read leaves magic null and is skipped without
                // logging.
                try
                {
                    magic = e.ReadPart(4);
                }
                catch
                {
                }

                if (magic != null && magic.Length == 4)
                {
                    // These four bytes are the DEX file header magic.
                    if (magic[0] == 0x64 && magic[1] == 0x65 && magic[2] == 0x78 && magic[3] == 0x0A)
                    {
                        Log.Info(Tag, $"Dex file found {e.FullName}");
                        try
                        {
                            KDexRawData dex;
                            using (var es = e.Open())
                            {
                                dex = LoadDex(es, e.Length, token);
                            }

                            if (dex != null) dexs.Add((e.FullName, dex));
                            // An entry identified as DEX is never also tested for the ELF header,
                            // even when its parse fails.
                            continue;
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(Tag, "Failed loading dex", ex);
                            continue;
                        }
                    }

                    // These four bytes are the ELF header magic: 0x7F followed by 'E', 'L', 'F'.
                    if (magic[0] == 0x7F && magic[1] == 0x45 && magic[2] == 0x4C && magic[3] == 0x46)
                    {
                        Log.Info(Tag, $"Elf file found {e.FullName}");
                        try
                        {
                            KElfRawData elf;
                            using (var es = e.Open())
                            {
                                elf = LoadElf(es, e.Length, token);
                            }

                            if (elf != null)
                                elfs.Add((e.FullName, elf));
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(Tag, "Failed loading elf", ex);
                        }
                    }
                }
            }
        }

        Log.Info(Tag, "Apk loaded");

        var result = ApkData(apk, sig, dexs, elfs);
        // Cancellation is checked again after assembly, so a cancel that arrives while the
        // manifest is being converted still throws.
        token.ThrowIfCancellationRequested();
        return result;
    }

    private ApkVerifyResult LoadSig(Stream s)
    {
        var verify = new ApkVerify(null);

        return verify.CheckSignature(s);
    }

    private KElfRawData LoadElf(Stream s, long length, CancellationToken token)
    {
        // ELF entries above 256 MiB (268435456 bytes) are skipped and yield null instead of being
        // buffered.
        if (length > 268435456)
        {
            Log.Warning(Tag, "Elf too big");
            return null;
        }

        var parser = new CalrivioElfParser(Log);
        KElfRawData r = null;
        Stream buffer;
        // Entries of 1 MiB or more are buffered in a temporary file that is deleted on close, and
        // smaller ones are buffered in memory.
        if (length >= 1024 * 1024)
        {
            buffer = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096,
                FileOptions.DeleteOnClose);
        }
        else
        {
            buffer = new MemoryStream();
        }

        using (var b = buffer)
        {
            CopyToWithLength(s, b, length, token);
            b.Seek(0, SeekOrigin.Begin);
            // The buffer is rewound before parsing, and a parser result of any other type becomes
            // null through the cast.
            r = parser.LoadFromStream(b, true, token) as KElfRawData;
        }

        return r;
    }

    private KDexRawData LoadDex(Stream s, long length, CancellationToken token)
    {
        // The size limit for DEX entries comes from CalrivioDexParser instead of a local constant.
        if (length > CalrivioDexParser.MaxDexSize)
        {
            Log.Warning(Tag, "Dex too big");
            return null;
        }

        var parser = new CalrivioDexParser(Log);
        KDexRawData r = null;
        Stream buffer;
        // The buffering rule is the same as for ELF entries: 1 MiB or more goes to a self-deleting
        // temp file, anything smaller to memory.
        if (length >= 1024 * 1024)
        {
            buffer = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096,
                FileOptions.DeleteOnClose);
        }
        else
        {
            buffer = new MemoryStream();
        }

        using (var b = buffer)
        {
            CopyToWithLength(s, b, length, token);
            b.Seek(0, SeekOrigin.Begin);
            r = parser.LoadFromStream(b, true, token) as KDexRawData;
        }

        return r;
    }

    /// <summary>
    /// Copies at most length bytes and never reads past that point, so a stream that is not limited
    /// to the entry is still cut at the entry's size. The copy stops early if the source returns 0
    /// first.
    /// </summary>
    private void CopyToWithLength(Stream source, Stream destination, long length, CancellationToken token)
    {
        // The rented array can be longer than requested, which is why the read size is computed
        // from buffer.Length.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            long read = 0;
            int r;
            // Each read requests whichever is smaller, the remaining byte count or the whole
            // buffer, so with 500 bytes left only 500 are requested.
            while ((r = source.Read(buffer, 0, length - read < buffer.Length ? (int)(length - read) : buffer.Length)) !=
                   0)
            {
                // Cancellation is checked after each chunk has been read and before it is written.
                token.ThrowIfCancellationRequested();
                destination.Write(buffer, 0, r);
                read += r;
                if (read >= length) return;
            }
        }
        finally
        {
            // The pooled array is returned even when a read, a write or cancellation throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// A null input gives null, which lets ApkCert pass a missing certificate straight through.
    /// </summary>
    private byte[] GetSha1(byte[] data)
    {
        if (data == null) return null;
        using (var sha1 = SHA1.Create())
        {
            return sha1.ComputeHash(data);
        }
    }

    private string ConvertHash(byte[] hash)
    {
        if (hash == null) return null;
        // Each byte becomes two lowercase hex digits, so a 20-byte SHA-1 becomes a 40-character
        // string.
        var sb = new StringBuilder(hash.Length * 2);
        for (var i = 0; i < hash.Length; i++)
        {
            sb.AppendFormat("{0:x2}", hash[i]);
        }

        return sb.ToString();
    }
}
