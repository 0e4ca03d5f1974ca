/*
 * Reads the embedded code-signature superblob of a Mach-O parent and checks its CMS signature.
 * Parse must run first: it walks the blob index, stores where the requirements, entitlements and
 * signed-data payloads lie, and collects code directories. Those stored positions are later turned
 * into streams through Parent.GetBuffer. Entitlements are parsed lazily as a plist, and a failure
 * is remembered. Signatures lazily runs CheckSignature, which verifies each CMS signer against a
 * code-directory hash and then follows the signer's certificate chain through ValidateChain.
 */
using MachoInspector.FileTypes;
using MachoInspector.Plist;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Misc;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509.Store;
using ParsersStub;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace MachoInspector.MachoStructs.Sign
{
	public class MachoSignature {
		/// <summary>
		/// Each position is (offset passed to Parent.GetBuffer, payload length without the blob
		/// header); a length of 0 means Parse found no payload.
		/// </summary>
		public (long, long) SignedDataPos { get; private set; } = (0, 0);

        public (long, long) EntitlementsPos { get; private set; } = (0, 0);
        public (long, long) RequirementsPos { get; private set; } = (0, 0);

        public readonly MachoFile Parent;
		private List<CodeDirectoryDescriptor> CodeDirs;

		public readonly long Offset;

		public readonly long Size;

		public ReadOnlyCollection<CodeDirectoryDescriptor> CodeDirectories => CodeDirs.AsReadOnly();

		/// <summary>
		/// False both when no signed-data blob was seen and when that blob held only its header.
		/// </summary>
		public bool HasSignature => SignedDataPos.Item2 != 0;
		public bool HasEntitlements => EntitlementsPos.Item2 != 0;
        public bool HasRequirements => RequirementsPos.Item2 != 0;

        public System.IO.Stream? EntitlementsData()
        {
            if (!HasEntitlements)
                return null;
            return Parent.GetBuffer(EntitlementsPos.Item1, EntitlementsPos.Item2);
        }
        public System.IO.Stream? RequirementsData()
        {
            if (!HasRequirements)
                return null;
            return Parent.GetBuffer(RequirementsPos.Item1, RequirementsPos.Item2);
        }

		/// <summary>
		/// Maps CMS digest OIDs to code-directory hash types; CheckSignature drops signer
		/// algorithms that are not listed here.
		/// </summary>
		private static Dictionary<string, CSHashType> Hashes = new Dictionary<string, CSHashType>()
		{
			{CmsSignedGenerator.DigestSha1, CSHashType.SHA1},
			{CmsSignedGenerator.DigestSha256, CSHashType.SHA256},
			{CmsSignedGenerator.DigestSha384, CSHashType.SHA384},
		};

		/// <summary>
		/// Once set, later reads of Entitlements return null without parsing again.
		/// </summary>
		private bool EntParsingFailed = false;
		private List<SigChain>? SignatureChains;

		public ReadOnlyCollection<SigChain> Signatures {
			get {
				// Computed on first access only; a null from CheckSignature becomes an empty list,
				// so it is not recomputed.
				SignatureChains ??= CheckSignature() ?? new();
				return SignatureChains.AsReadOnly();
			}
		}

        private MachoInspector.Plist.PlistFile? ParsedEntitlements;
        public PlistFile? Entitlements {
			get {
				if (EntParsingFailed || EntitlementsPos.Item2 == 0)
					return null;
				if (ParsedEntitlements == null)
					try {
						using (PlistParser parser = new())
							ParsedEntitlements = parser.LoadFromStream(EntitlementsData(), false);

						if (ParsedEntitlements == null)
							EntParsingFailed = true;
					} catch {
						EntParsingFailed = true;
					}

				return ParsedEntitlements;
			}
		}

		/// <summary>
		/// Only records where the superblob lies in the parent; nothing is read until Parse.
		/// </summary>
		public MachoSignature(MachoFile parent, long dataPos, long dataSize) {
			Parent = parent;
			CodeDirs = new List<CodeDirectoryDescriptor>();

			Offset = dataPos;
			Size = dataSize;
		}

		public List<SigChain>? CheckSignature() {
			// Returns null when there is no signed-data payload or no code directory, which
			// includes the case where Parse was never called.
			if ((this.SignedDataPos.Item2 == 0) || (this.CodeDirs.Count == 0))
				return null;

			List<SigChain> chains = new List<SigChain>();

            // Uses a SHA-1 code directory if there is one, otherwise the first one; First() cannot
            // fail because of the count check above.
            CodeDirectoryDescriptor? cdir = this.CodeDirs.FirstOrDefault(x => x.CodeDir.hashType == CSHashType.SHA1);
			cdir ??= this.CodeDirs.First();
			// Any exception in this block ends the work, and the chains gathered before it are
			// still returned.
			try {
				CmsSignedData signed;
				SignerInformationStore si;
				Org.BouncyCastle.Utilities.Collections.IStore<Org.BouncyCastle.X509.X509Certificate> certs;

				using (var file = this.Parent.GetBuffer(this.SignedDataPos.Item1, this.SignedDataPos.Item2)) {
					if (file == null)
						throw new IndexOutOfRangeException($"Cannot locate signed data ({this.SignedDataPos.Item1:x6}:{this.SignedDataPos.Item1 + this.SignedDataPos.Item2:x6}) inside file");
					signed = new CmsSignedData(file);

                    (string, CSHashType)[]? alTypes = signed.GetSignerInfos()?.GetSigners()
						.Select(x => x.DigestAlgOid)
						.Distinct()
						.Select(x => ( x, Hashes.TryGetValue(x, out CSHashType v) ? v : CSHashType.NONE ))
						.Where(x => x.Item2 != CSHashType.NONE)
						.ToArray();
					Dictionary<string, byte[]> hashes = new();
					if (alTypes != null)
						foreach (var n in alTypes) {
							// Signer algorithms for which the code directory gives no valid hash
							// are left out of the detached-digest map.
							var hash = cdir.GetValidCDHash(n.Item2);
							if (hash != null)
								hashes.Add(n.Item1, hash);
						}

					if (hashes.Count > 0) {
						// Rewinds because the first CmsSignedData consumed the stream; the ASN.1
						// read is capped at 0x4000000 bytes (64 MiB) and leaves the outer stream
						// open.
						_ = file.Seek(0, System.IO.SeekOrigin.Begin);
						using (Asn1InputStream asnInput = new(file, 0x4000000, true)) {
							ContentInfo content = ContentInfo.GetInstance(asnInput.ReadObject());
							// Rebuilds the signed data with detached digests, so signer
							// verification compares against the code directory hash; if no hash
							// matched, the first parse is used as is.
							signed = new CmsSignedData(hashes, content);
						}
                    }
                }

				si = signed.GetSignerInfos();
				certs = signed.GetCertificates();
				foreach (SignerInformation info in si.GetSigners()) {
					// Signers whose certificate is not in the CMS store are skipped.
					Org.BouncyCastle.X509.X509Certificate? c = certs.EnumerateMatches(info.SignerID).FirstOrDefault();
					if (c == null)
						continue;

					bool signVerified;
					try {
                        // Any exception from Verify or GetContentDigest marks the signer as
                        // unverified instead of ending the loop.
                        signVerified = info.Verify(c);
                        info.GetContentDigest();
                    } catch {
                        signVerified = false;
                    }
					SigInfo[] validationInfo = ValidateChain(c, certs).ToArray();
					if (validationInfo.Length > 0)
						chains.Add(new SigChain(signVerified, validationInfo));
				}
			} catch { }

			// Returns null rather than an empty list.
			return chains.Count == 0 ? null : chains;
		}

		/// <summary>
		/// Lazily yields one SigInfo per certificate, from the signer up toward a root, using only
		/// certificates in the CMS store. For a leaf signed by an intermediate that a self-signed
		/// root signed, it yields flags (false,true), (false,true), (true,true). The walk stops at
		/// the first self-signed certificate, missing issuer or failed signature.
		/// </summary>
		private IEnumerable<SigInfo> ValidateChain(Org.BouncyCastle.X509.X509Certificate c, Org.BouncyCastle.Utilities.Collections.IStore<Org.BouncyCastle.X509.X509Certificate> certs) {
			bool valid = false;
			try {
				// Verify throws on a bad signature, so valid is set only for a certificate signed
				// by its own key.
				c.Verify(c.GetPublicKey());
				valid = true;
			} catch { }

			if (valid)
				yield return new SigInfo(c, true, true);
			else {
				// A SignerID with only Subject set matches certificates whose subject equals this
				// certificate's issuer.
				SignerID sigId = new SignerID() {
					Subject = c.IssuerDN
				};
				Org.BouncyCastle.X509.X509Certificate? parent = certs.EnumerateMatches(sigId).FirstOrDefault();
				if (parent == null)
					yield return new SigInfo(c, false, false);
				else {
					bool localValid = false;
					try {
						c.Verify(parent.GetPublicKey());
						localValid = true;
					} catch { }

					if (!localValid)
						yield return new SigInfo(c, false, false);
					else {
						yield return new SigInfo(c, false, true);

						foreach (var link in ValidateChain(parent, certs))
							yield return link;
					}
				}
			}
		}

		/// <summary>
		/// Fills the position properties and CodeDirs from the signature buffer; every multi-byte
		/// header field passes through bswap because the superblob is stored big-endian.
		/// </summary>
		internal void Parse() {
			using var input = this.Parent.GetBuffer(this.Offset, this.Size);
			if (input == null)
				throw new Exception("No signature buffer");

			var bswap = new BSwapper(true);

			using System.IO.BinaryReader reader = new System.IO.BinaryReader(input);
			var head = reader.ReadStructFast<SCSuperBlob>();
			head.Magic = (CSMagic)bswap.Bswap((uint)head.Magic);
			head.Count = bswap.Bswap(head.Count);
			head.Length = bswap.Bswap(head.Length);

			// For any other magic it returns with all positions still (0, 0) and no code
			// directories.
			if (head.Magic != CSMagic.EMBEDDED_SIGNATURE)
				return;
            // Caps the entry count so a corrupt header cannot ask for a huge index read.
            if (head.Count > 1024) //Reality check
                head.Count = 1024;

            int idxSize = System.Runtime.InteropServices.Marshal.SizeOf<CSBlobIndex>();
			var idxArray = reader.ReadBytes(idxSize * (int)head.Count);
			int blobSize = System.Runtime.InteropServices.Marshal.SizeOf<CSBlobBase>();
			for (int idx = 0; idx < head.Count; idx++) {
				// Entry idx starts at idx * idxSize in the index; its Offset is relative to the
				// start of the superblob.
				CSBlobIndex ind = idxArray.AsSpan(idx * idxSize).UnmarshallFast<CSBlobIndex>();
				ind.Type = bswap.Bswap(ind.Type);
				ind.Offset = bswap.Bswap(ind.Offset);

				if (reader.BaseStream.Seek(ind.Offset, System.IO.SeekOrigin.Begin) != ind.Offset)
					throw new System.IO.IOException();

				CSBlobBase blobHead = reader.ReadStructFast<CSBlobBase>();
				blobHead.Magic = (CSMagic)bswap.Bswap((uint)blobHead.Magic);
				blobHead.Length = bswap.Bswap(blobHead.Length);

				// Absolute position just past this blob's header; for example, a superblob at
				// 0x1000 and a blob offset of 0x40 give 0x1040 plus the header size.
				long thisOffset = this.Offset + reader.BaseStream.Position;
                switch (blobHead.Magic) {
					case CSMagic.REQUIREMENTS: {
						// Payload length is the blob length minus its header; a length smaller
						// than the header is rejected.
						int requirementSize = (int)blobHead.Length - System.Runtime.InteropServices.Marshal.SizeOf<CSBlobBase>();
						if (requirementSize < 0)
							throw new System.IO.InvalidDataException("Requirements blob too small");
                        this.RequirementsPos = (thisOffset, requirementSize);
                        break;
                    }
					case CSMagic.ENTITLEMENTS: {
						int entitlementSize = (int)blobHead.Length - System.Runtime.InteropServices.Marshal.SizeOf<CSBlobBase>();
                        if (entitlementSize < 0)
                            throw new System.IO.InvalidDataException("Entitlements blob too small");
                        this.EntitlementsPos = (thisOffset, entitlementSize);
						break;
                    }
					case CSMagic.CODEDIRECTORY: {
						byte[] cdBuffer = new byte[System.Runtime.InteropServices.Marshal.SizeOf<CSCodeDirectory>()];
						// The header was already read, so only the bytes after it are read into
						// the buffer; cd.Blob is then replaced by the parsed header.
						if (reader.Read(cdBuffer.AsSpan(blobSize)) < cdBuffer.Length - blobSize)
							throw new System.IO.IOException();

						CSCodeDirectory cd = cdBuffer.AsSpan().UnmarshallFast<CSCodeDirectory>();
						cd.Blob = blobHead;
						// Only the fields listed here are swapped; the other fields, such as
						// hashType, are used as read.
						cd.version = bswap.Bswap(cd.version);
						cd.flags = bswap.Bswap(cd.flags);
						cd.hashOffset = bswap.Bswap(cd.hashOffset);
						cd.identOffset = bswap.Bswap(cd.identOffset);
						cd.nSpecialSlots = bswap.Bswap(cd.nSpecialSlots);
						cd.nCodeSlots = bswap.Bswap(cd.nCodeSlots);
						cd.codeLimit = bswap.Bswap(cd.codeLimit);
						cd.spare2 = bswap.Bswap(cd.spare2);

						// The descriptor keeps the offset relative to the superblob, not the
						// absolute thisOffset.
						var desc = new CodeDirectoryDescriptor(this, ind.Offset, cd);
						this.CodeDirs.Add(desc);
						break;
					}
					case CSMagic.SIGNEDDATA:
						// A signed-data blob with no payload stores length 0, so HasSignature
						// stays false.
						if (blobHead.Length == System.Runtime.InteropServices.Marshal.SizeOf<CSBlobBase>())
							this.SignedDataPos = (thisOffset, 0);
						else {
							int sigSize = (int)blobHead.Length - System.Runtime.InteropServices.Marshal.SizeOf<CSBlobBase>();
							this.SignedDataPos = (thisOffset, sigSize);
						}
						break;
				}
			}
		}
	}
}
