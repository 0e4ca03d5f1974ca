/*
 * Checks an APK's signatures, from a byte array or a stream. It reads the end-of-central-directory
 * record, parses the signing block that sits just before the central directory, and checks each
 * signature's signed data against its public key. It then hashes the archive once with each digest
 * algorithm that the valid results need, and matches those results, plus any frosting block,
 * against the one shared hasher. After that it checks JAR-style v1 signatures in META-INF, pairing
 * each .RSA/.DSA/.EC file with its .SF file and MANIFEST.MF and hashing every other entry. Every
 * outcome is gathered in one ApkVerifyResult, and parse failures are logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using ApkVerifier.Crypto;
using ApkVerifier.Entities;
using ApkVerifier.Parser;
using ApkVerifier.Structs.ApkSigBlock;
using ApkVerifier.Utils;
using CommonZip.Zip;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace ApkVerifier {
    /// <summary>
    /// Keeps no state per APK apart from the shared verifiers, so CheckSignature can be called
    /// again on the same instance.
    /// </summary>
    public class ApkVerify {
        /// <summary>
        /// Receives diagnostic lines and caught exceptions; the public WriteLine and Error methods
        /// forward to it.
        /// </summary>
        public interface ILogger {
            void WriteLine(string str);
            void Error(string msg, Exception e);
        }
        /// <summary>
        /// Nullable, so WriteLine and Error do nothing when no logger is present.
        /// </summary>
        private ILogger? logger;

        /// <summary>
        /// Both verifiers are built in the constructor with a reference back to this instance and
        /// are reused across calls.
        /// </summary>
        private readonly SchemeVerifier schemeVerifier;
        private readonly FrostingBlockVerifier frostingVerifier;

        /// <summary>
        /// When true, v1 certificates are still listed, but their checks run only if no
        /// signing-block result came out valid; otherwise each v1 result reports invalid.
        /// </summary>
        public bool ValidateBestSigsOnly = false;

        
        /// <summary>
        /// The wrapping MemoryStream is disposed once the stream overload returns, which is safe
        /// because the v1 check opens the archive with leaveOpen.
        /// </summary>
        public ApkVerifyResult CheckSignature(byte[] apkContent)
        {
            using var ms = new MemoryStream(apkContent);
            return CheckSignature(ms);
        }

        public ApkVerify(ILogger log) {
            this.logger = log;
            schemeVerifier = new(this);
            frostingVerifier = new(this);
        }

        public void WriteLine(string str) {
            logger?.WriteLine(str);
        }
        public void Error(string str, Exception e) {
            logger?.Error(str, e);
        }
        
        /// <summary>
        /// Runs in a fixed order: signing-block parse, per-signature checks, frosting load, one
        /// hashing pass, digest matching and frosting verification, then v1. The signing-block and
        /// v1 stages each have their own catch, so a failure in one still lets the other add
        /// results.
        /// </summary>
        public ApkVerifyResult CheckSignature(Stream apkContent) {
            var result = new ApkVerifyResult();
            
            try {
                var cdParser = new CentralDirectoryParser();
                var apkHeader = cdParser.GetApkHeaders(apkContent);

                // The signing block ends where the central directory starts, so this offset marks
                // both the block's end and the edge of the hashed regions.
                var pos = (int) apkHeader.Eocd.OffsetOfStartOfCentralDirectoryWithRespectToTheStartingDiskNumber;

                
                var blockParser = new ApkSigBlockParser();
                var rawSigBlock = blockParser.GetRawSignatureBlock(apkContent, pos);
                // A null result means no signing block was found, so only v1 signatures get
                // checked.
                var sigBlock = blockParser.ParseSigBlock(rawSigBlock);

                if (sigBlock is not null) {
                    // Maps each signature to its check results; a signature whose check yields
                    // nothing never gets a key, so it is neither hashed nor reported.
                    var allSigs = new Dictionary<IApkSignature, List<SchemeCheckResult>>();
                    
                    foreach (var sig in sigBlock.AllSigs) {
                        // Wrapped one signature at a time so that a malformed entry is logged and
                        // the remaining signatures are still checked.
                        try {
                            var signedData = sig.SerializeSignedData();
                            var signatures = sig.SerializeSignatures();
                            var pubkey = sig.GetPublicKey();

                            var sigResults = schemeVerifier.Verify(signedData, signatures, pubkey);

                            foreach (var sigCheckResult in sigResults) {
                                if (!allSigs.TryGetValue(sig, out var list)) {
                                    allSigs[sig] = list = new();
                                }
                            
                                list.Add(sigCheckResult);
                            }

                        } catch (Exception ex) {
                            Error("Failed parsing sig v2 entry as " + sig.GetName(), ex);
                        }
                    }

                    // Loaded before hashing because a valid frosting result changes the data
                    // handed to the hasher at the next steps.
                    var frostResult = frostingVerifier.Load(sigBlock);
                    
                    // Only digests of valid results are collected, without duplicates, so each
                    // algorithm runs once; two signatures that both need the same digest produce a
                    // single entry.
                    var hashersNeeded = allSigs
                        .SelectMany(x => x.Value)
                        .Where(x => x.Valid)
                        .Select(x => x.Algorithm.ContentDigestAlgorithm)
                        .Distinct()
                        .ToArray();

                    // The ZIP entries end where the signing block begins: if the central directory
                    // starts at 10,000 and SigBlockSize is 4,096, the content size passed on is
                    // 5,904.
                    var contentSize = pos - sigBlock.SigBlockSize;

                    // Set only for a loaded, valid frosting result: the raw v2 block, or an empty
                    // array when there is no v2 block; otherwise null.
                    var fbSigData = frostResult != null && frostResult.Valid ? 
                        sigBlock.ApkSignatureV2?.GetRawBlock() ?? Array.Empty<byte>() :
                        null;
                    
                    // Computed once here and read both by MatchOn for every scheme result and by
                    // the frosting check below.
                    var hasher = new SlicedApkHasher();
                    hasher.Calculate(apkContent, hashersNeeded, contentSize, pos, apkHeader.EocdOffset,
                        fbSigData);

                    foreach (var sigVerifyResult in allSigs) {
                        foreach (var verifyResult in sigVerifyResult.Value) {
                            // Each earlier result is matched against the computed digest and
                            // stored under the signature that produced it.
                            result.AddSig(sigVerifyResult.Key, schemeVerifier.MatchOn(verifyResult, hasher));
                        }
                    }

                    // Frosting here

                    var frostingResult = frostingVerifier.Verify(frostResult, sigBlock, hasher);
                    // The result's frosting field is left as created unless the verifier returned
                    // a value.
                    if (frostingResult is not null) {
                        result.Frosting = frostingResult;
                    }
                }

            } catch (Exception e) {
                // Signatures already added before the failure stay in the result, and the v1 check
                // below still runs.
                Error("Failed parsing sig v2 block", e);
            }

            // Example: with ValidateBestSigsOnly set and one valid v2 signature, this is false;
            // with the flag cleared, it is always true.
            var verifyV1 = !ValidateBestSigsOnly || !result.Signatures.Values.SelectMany(x => x).Any(x => x.VerifyResult.Valid);

            // All v1 certificates are stored under the single key "APKv1".
            foreach (var sigResult in CheckV1Sigs(apkContent, verifyV1)) {
                    result.AddSig("APKv1", sigResult);
            }

            return result;
        }

        /// <summary>
        /// Yields one result per certificate whose .SF was found; a result is valid only if its own
        /// .SF check passed and the archive-wide entry check also passed.
        /// </summary>
        private IEnumerable<SchemeCheckResult> CheckV1Sigs(Stream apkContent, bool verifyV1) {
            // Becomes true only after every non-META-INF entry has matched its manifest digest.
            var globalValid = false;

            // Adding a certificate equal to one already present makes Add throw; the per-entry
            // catch logs this and drops the repeat.
            var certs = new Dictionary<X509Certificate, bool>();
            
            try {
                // leaveOpen is true so the caller's stream is not disposed along with the archive.
                using (var file = new ZipArchive(apkContent, ZipArchiveMode.Read, true)) {
                    // The manifest is matched with either separator, so backslash-named entries
                    // are also found.
                    var mf = file.Entries.FirstOrDefault(x 
                        => IsInMetaInf(x.FullName) && x.FullName.Replace("\\", "/") == "META-INF/MANIFEST.MF");
                    // At this point certs is still empty, so an archive without MANIFEST.MF yields
                    // no v1 results.
                    if (mf == null)
                        return certs.Select(x 
                            => new SchemeCheckResult(x.Key, -1, null, x.Value && globalValid));

                    // MANIFEST.MF is parsed once per digest type requested by a .SF, because its
                    // section hashes depend on that algorithm.
                    var manifests = new Dictionary<string, MetaManifest>();
                    
                    foreach (var entry in file.Entries) {
                        if (!IsInMetaInf(entry.FullName))
                            continue;
                        // The suffix match is case-sensitive, so a lower-case ".rsa" entry is
                        // ignored.
                        if ((entry.FullName.EndsWith(".RSA") || entry.FullName.EndsWith(".DSA") ||
                            entry.FullName.EndsWith(".EC"))) {
                            try {
                                var certBytes = entry.ReadFully();
                                var cert = new X509CertificateParser().ReadCertificate(certBytes);
                            
                                // Example: "META-INF/CERT.RSA" pairs with "META-INF/CERT.SF"; when
                                // the .SF is missing, the certificate gets no result at all.
                                var sfname = entry.FullName.Substring(0, entry.FullName.LastIndexOf('.')) + ".SF";
                                var sf = file.Entries.FirstOrDefault(x => x.FullName == sfname);
                                if (sf == null) continue;

                                var valid = false;
                                
                                if (verifyV1) {
                                    // Read with no hash type, so the .SF's own sections carry no
                                    // section hashes.
                                    var sfMf = ReadManifest(sf, null);

                                    // Example: the attribute "SHA-256-Digest-Manifest" gives the
                                    // hash type "SHA-256"; only the first such attribute is used.
                                    var hashKey = sfMf.Attributes.Keys.FirstOrDefault(x => x.EndsWith("-Digest-Manifest"));
                                    var hashType = hashKey?.Substring(0, hashKey.Length - "-Digest-Manifest".Length);

                                    // This throw and the ones below go to the per-entry catch, so
                                    // the certificate is logged and left out of the results.
                                    if (string.IsNullOrEmpty(hashType)) {
                                        throw new InvalidDataException("Invalid .SF file: no manifest digest");
                                    }
                                
                                    // just check that it's OK
                                    Convert.FromBase64String(sfMf.Attributes[hashKey!]);

                                    // Each .SF section must carry a digest of the chosen type,
                                    // because VerifySig looks it up by that key.
                                    if (sfMf.Files.Any(x => !x.Hashes.ContainsKey(hashType))) {
                                        throw new NotImplementedException("File hash types in .sf file differ from " +
                                                                          "manifest hash type");
                                    }

                                    // Cached, so .SF files that share a digest type reuse one
                                    // parse of the manifest.
                                    if (!manifests.ContainsKey(hashType))
                                        manifests[hashType] = ReadManifest(mf, hashType);
                                    
                                    var man = manifests[hashType];

                                    using (var sfContent = sf.Open()) {
                                        valid = VerifySig(sfMf, man, sfContent, certBytes, cert);
                                    }
                                }
                                
                                // Stays false when verifyV1 is off, so such certificates are
                                // reported but never valid.
                                certs.Add(cert, valid);
                            } catch (Exception e) {
                                Error("Failed parsing sig v1 as " + entry.FullName, e);
                            }
                        }
                    }

                    if (verifyV1) {
                        // Merges sections of the manifest parsed under every hash type by file
                        // name: Refs are summed across copies and the digests come from the first
                        // copy, so a file counts as signed if any verified .SF listed it.
                        var fileManifest = manifests.Values
                            .SelectMany(x => x.Files)
                            .GroupBy(x => x.Name)
                            .ToDictionary(x => x.Key, x 
                                => new FileHashes(x.First().Name, null!, null!) {
                                    Refs = x.Sum(y => y.Refs),
                                    Hashes = x.First().Hashes
                                });

                        try {
                            // Any failure inside this loop leaves globalValid false, which turns
                            // every v1 result invalid.
                            foreach (var entry in file.Entries) {
                                if (IsInMetaInf(entry.FullName))
                                    continue;
                                // Directory entries have no content and no manifest section.
                                if (entry.FullName.EndsWith("/"))
                                    continue;

                                // Every non-META-INF, non-directory entry must have a manifest
                                // section.
                                if (!fileManifest.ContainsKey(entry.FullName))
                                    throw new SecurityException("File '" + entry.FullName + "' is not in manifest");

                                var fileHashes = fileManifest[entry.FullName];
                                // Refs is raised only by VerifySig after a .SF fully verifies, so
                                // zero means no verified signer covers the file.
                                if (fileHashes.Refs == 0)
                                    throw new SecurityException("File '" + entry.FullName + "' is not signed by anyone");

                                // Only the first entry of the section's Hashes dictionary is
                                // compared.
                                var digest = fileHashes.Hashes.First();

                                byte[] hash;
                                // GetHash throws for an unknown name, which is caught below like a
                                // mismatch.
                                using (var hasher = GetHash(digest.Key))
                                using (var content = entry.Open()) {
                                    hash = hasher.ComputeHash(content);
                                }

                                if (!hash.SequenceEqual(digest.Value))
                                    throw new SecurityException("File '" + entry.FullName + "' hash differs");
                            }
                        
                            // Reached only after the loop completes with no throw.
                            globalValid = true;
                        }
                        catch (Exception e) {
                            Error("V1 manifest check error", e);
                        }
                    }
                }
            } catch (Exception e) {
                Error("Failed parsing sig v1", e);
            }

            return certs.Select(x => new SchemeCheckResult(x.Key, -1, null, x.Value && globalValid));
        }

        /// <summary>
        /// Returns true only if the .SF's manifest digest matches the whole manifest, each .SF
        /// section matches its manifest section, and the CMS block verifies over the .SF bytes;
        /// only then does it credit the files. Every exception is logged and turned into false.
        /// </summary>
        private bool VerifySig(MetaManifest sf, MetaManifest man, Stream sfStream, 
            byte[] certBytes, X509Certificate cert) {
            try {
                var hashType = man.HashType;
                var mfAttrName = hashType + "-Digest-Manifest";

                // A missing attribute throws a KeyNotFoundException, which the catch turns into
                // false.
                var digest = Convert.FromBase64String(sf.Attributes[mfAttrName]);
                if (!man.Hash.SequenceEqual(digest) || hashType == null)
                    return false;

                // On duplicate names the first section wins; Refs increments below go to these
                // same FileHashes objects, which CheckV1Sigs later sums.
                var mfAccess = man.Files.GroupBy(x => x.Name)
                    .ToDictionary(x => x.Key, x => x.First());
                // A .SF section passes if its digest equals either the raw or the unwrapped hash
                // of the manifest section; a name absent from the manifest throws and yields
                // false.
                var badFiles = sf.Files
                    .Where(f => !f.Hashes[hashType].SequenceEqual(mfAccess[f.Name].NodeHashNew) &&
                                !f.Hashes[hashType].SequenceEqual(mfAccess[f.Name].NodeHashOld))
                    .ToList();
                if (badFiles.Count != 0)
                    return false;

                // The whole .SF is buffered because CmsSignedData is given the content as a byte
                // array, separate from the signature block.
                byte[] content;
                using (var ms = new MemoryStream()) {
                    sfStream.CopyTo(ms);
                    content = ms.ToArray();
                }

                var signed = new CmsSignedData(
                    new CmsProcessableByteArray(content),
                    certBytes);
                // The CMS structure is rebuilt from the signature-block bytes with the .SF bytes
                // attached as its content.
                var signers = signed.GetSignerInfos().GetSigners();
                // The block must hold a signer, and every signer in it must verify with this one
                // certificate.
                if (signers.Count == 0 || signers.Where(x => x.Verify(cert)).Count() != signers.Count)
                    // SF files can have up to 10 certificates - cannot correctly determine what cert is right one
                    return false;

                // Each file listed in a verified .SF gains one reference; the archive-wide check
                // needs at least one.
                foreach (var x in sf.Files)
                    mfAccess[x.Name].Refs++;
                return true;
            }
            catch (Exception e) {
                Error("Error validating signature", e);
                return false;
            }
        }

        /// <summary>
        /// Maps manifest digest names to algorithms, accepting both "SHA1" and "SHA-1"; a null name
        /// gives null, and an unknown name throws.
        /// </summary>
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("usedHash")]
        private HashAlgorithm? GetHash(string? usedHash) {
            if (usedHash == null)
                return null;
            if (usedHash == "MD5")
                return MD5.Create();
            if (usedHash == "SHA1" || usedHash == "SHA-1")
                return SHA1.Create();
            if (usedHash == "SHA-256")
                return SHA256.Create();
            if (usedHash == "SHA-384")
                return SHA384.Create();
            if (usedHash == "SHA-512")
                return SHA512.Create();

            throw new NotImplementedException("Unknown hash " + usedHash);
        }

        /// <summary>
        /// Reads a manifest section by section. When usedHash is given, it also digests the whole
        /// file and each named section in two forms: raw bytes, and a copy with continuation lines
        /// joined. Named sections become FileHashes, while the others fill the main attributes.
        /// </summary>
        private MetaManifest ReadManifest(ZipArchiveEntry manEntry, string? usedHash) {
            var files = new List<FileHashes>();
            using var summaryHash = GetHash(usedHash);

            var summaryAttributes = new Dictionary<string, string>();
            using (var rawStream = manEntry.Open())
            using (var stream = new BufferedStream(rawStream)) {
                // ReadItem may replace this array with a larger one through ref, so it is read
                // again after each call.
                var buf = new byte[72];

                while (true) {
                    // Returns the length of one section including its blank-line terminator, or 0
                    // at end of stream.
                    var len = ReadItem(stream, ref buf);
                    if (len == 0) break;

                    // The whole-manifest digest takes the exact raw bytes, line endings included.
                    summaryHash?.TransformBlock(buf, 0, len, null!, 0);
                    var content = new Dictionary<string, string>();

                    // Holds the unwrapped form of the section: each attribute on one line,
                    // followed by its original line ending.
                    using var bufSlave = usedHash == null ? null : new MemoryStream(buf.Length);
                    using var bufCopy = new MemoryStream(buf, 0, len);
                    string? attr = null;
                    StringBuilder? val = null;

                    var pos = 0;
                    Span<byte> lineEnding = Span<byte>.Empty;
                    while (pos < len) {
                        var lineEnd = pos;
                        // lineEnd ends one past the LF, and textEnd then steps back over any
                        // CR/LF; for "Name: a.txt\r\n" at position 0, lineEnd is 13 and textEnd is
                        // 11.
                        while (lineEnd < len && buf[lineEnd] != 10)
                            lineEnd++;
                        lineEnd++;

                        var textEnd = lineEnd;
                        while (textEnd > pos && (buf[textEnd - 1] == 13 || buf[textEnd - 1] == 10))
                            textEnd--;

                        var str = Encoding.UTF8.GetString(buf, pos, textEnd - pos);
                        var parts = str.Split(':');

                        // While a value is open, a non-empty line with no colon is a continuation;
                        // any other line closes the value first.
                        if (val != null) {
                            if (str != "" && parts.Length == 1)
                            {
                                var skip = 0;
                                // Only the single leading space of a continuation line is dropped,
                                // both from the value and from the unwrapped copy.
                                if (str.StartsWith(" "))
                                {
                                    str = str.Substring(1);
                                    skip = 1;
                                }
                                
                                val.Append(str);
                                if (textEnd > pos)
                                    bufSlave?.Write(new(buf, pos + skip, textEnd - pos - skip));
                            } else {
                                content[attr!] = val.ToString();
                                bufSlave?.Write(lineEnding);

                                attr = null;
                                val = null;
                                // A blank line ends the section; its line ending is written and
                                // parsing stops.
                                if (str == "") {
                                    bufSlave?.Write(new(buf, textEnd, lineEnd - textEnd));
                                    break;
                                }
                            }
                        }

                        if (val == null) {
                            // A line that starts a new attribute must contain a colon, otherwise
                            // the whole parse fails.
                            if (parts.Length < 2)
                                throw new InvalidDataException("Key-value expected");

                            attr = parts[0];
                            // The first character after the colon is dropped and any further
                            // colons are rejoined: "X-Digest: ab:cd" gives key "X-Digest" and
                            // value "ab:cd".
                            var w = parts[1].Substring(1);
                            if (parts.Length > 2)
                                w += ":" + string.Join(':', parts.Skip(2));
                            
                            val = new(w);
                            bufSlave?.Write(new(buf, pos, textEnd - pos));
                        }
                        
                        // Kept so that the line's ending can be written to the unwrapped copy when
                        // the attribute closes.
                        lineEnding = new(buf, textEnd, lineEnd - textEnd);
                        pos = lineEnd;
                    }

                    // Flushes the last attribute when the section ended without a blank line, as
                    // at end of file.
                    if (attr != null && val != null) {
                        content[attr] = val.ToString();
                        bufSlave?.Write(lineEnding);
                    }

                    // Sections with a Name attribute describe files; all others merge into the
                    // main attributes, and later keys overwrite earlier ones.
                    if (content.ContainsKey("Name")) {
                        byte[]? nodeHashNew = null, nodeHashOld = null;
                        if (usedHash != null) {
                            var spanSlave = bufSlave!.ToArray().AsSpan();
                            using (var hash = GetHash(usedHash)) {
                                // The old hash covers the unwrapped copy, and the new hash covers
                                // the raw section bytes.
                                nodeHashOld = new byte[hash.HashSize / 8];
                                hash.TryComputeHash(spanSlave, nodeHashOld, out _);

                                nodeHashNew = new byte[hash.HashSize / 8];
                                hash.TryComputeHash(buf.AsSpan()[..len], nodeHashNew, out _);
                            }
                        }

                        var fh = new FileHashes(content["Name"], nodeHashNew!, nodeHashOld!);
                        // Keys lose the "-Digest" suffix, so "SHA-256-Digest" is stored as
                        // "SHA-256"; a value that is not valid Base64 throws.
                        fh.Hashes = content
                            .Where(x => x.Key.EndsWith("-Digest"))
                            .ToDictionary(
                                x => x.Key[..^"-Digest".Length],
                                x => Convert.FromBase64String(x.Value));
                        files.Add(fh);
                    } else {
                        foreach (var kv in content)
                            summaryAttributes[kv.Key] = kv.Value;
                    }
                }

                // Completes the whole-manifest digest so that its Hash can be read below.
                summaryHash?.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            }
                
            // With no hash type, Hash is null here, and the constructor stores an empty array
            // instead.
            return new MetaManifest(usedHash, summaryHash?.Hash!, files) {
                Attributes = summaryAttributes
            };
        }

        /// <summary>
        /// Reads bytes up to and including two line endings in a row (LF LF, CR CR, CRLF CRLF, LF
        /// CRLF or CRLF LF). The value of skip records the line-ending bytes just seen.
        /// </summary>
        private int ReadItem(Stream sm, ref byte[] buf) {
            int pos = 0;
            int skip = 0;

            bool hasZero = false;
            while (!hasZero) {
                var b = sm.ReadByte();
                if (b < 0)
                    break;

                // Grows in 72-byte steps and throws once an item runs past 73,728 bytes.
                if (pos >= buf.Length) {
                    if (pos > 1024 * 72)
                        throw new InvalidDataException("Manifest item is too big");
                    Array.Resize(ref buf, pos + 72);
                }

                buf[pos++] = (byte) b;
                
                switch (skip) {
                case 0:
                    if (b == 10 || b == 13)
                        skip = b;
                    break;
                case 13:
                    if (b == 10)
                        skip = b;
                    else if (b == 13)
                        hasZero = true;
                    else
                        skip = 0;
                    break;
                case 10:
                    if (b == 10)
                        hasZero = true;
                    else if (b == 13)
                        skip = 1;
                    else
                        skip = 0;
                    break;
                case 1:
                    if (b == 10)
                        hasZero = true;
                    else
                        skip = 0;
                    break;
                }
            }

            return pos;
        }

        /// <summary>
        /// One manifest section: its file digests by algorithm, its two section hashes, and how
        /// many verified .SF files list it.
        /// </summary>
        class FileHashes
        {
            public int Refs;
            
            public byte[] NodeHashNew;
            public byte[] NodeHashOld;
            public string Name;
            
            public Dictionary<string, byte[]> Hashes = new();

            public FileHashes(string name, byte [] nodeHashNew, byte[] nodeHashOld) {
                this.Name = name;
                // Null hashes become empty arrays, so later SequenceEqual calls never receive
                // null.
                NodeHashNew = nodeHashNew ?? Array.Empty<byte>();
                NodeHashOld = nodeHashOld ?? Array.Empty<byte>();
            }

            public override string ToString() {
                return "Name: " + Name;
            }
        }

        /// <summary>
        /// A parsed manifest: the digest type it was read with (null for .SF files), its whole-file
        /// digest, its file sections and its main attributes.
        /// </summary>
        class MetaManifest
        {
            public string? HashType;
            public bool OldStyle;
            
            public byte[] Hash;
            public List<FileHashes> Files;
            public Dictionary<string, string> Attributes;

            public MetaManifest(string? hashType, byte[] hash, List<FileHashes> files) {
                HashType = hashType;
                Hash = hash ?? Array.Empty<byte>();
                Files = files;
                Attributes = new();
            }
        }

        /// <summary>
        /// Requires a separator right after "META-INF" and at least one more character, so
        /// "META-INF" alone and "META-INFO/x" return false; the match is case-sensitive.
        /// </summary>
        internal static bool IsInMetaInf(string name) {
            return name.Length > "META-INF".Length &&
                   name.StartsWith("META-INF") &&
                   (name["META-INF".Length] == '/' || name["META-INF".Length] == '\\');
        }
    }
}
