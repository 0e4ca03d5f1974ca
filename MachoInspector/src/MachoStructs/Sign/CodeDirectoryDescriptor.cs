/*
 * Wraps one code directory blob of a Mach-O code signature, located at Sig.Offset + CDirOffset in
 * the parent file. VerifyCD runs once and caches its outcome in Verified. It copies out the
 * special-slot hashes and checks each code-page hash against the file's bytes. SpecialHashes and
 * GetValidCDHash both trigger it. GetValidCDHash then hashes the raw directory blob, but only when
 * verification passed. Identifier is read lazily and cached separately.
 */
using System.Security.Cryptography;

namespace MachoInspector.MachoStructs.Sign
{
    public class CodeDirectoryDescriptor
    {
        private Dictionary<int, byte[]> SpecialHashesCache = new Dictionary<int, byte[]>();
        /// <summary>
        /// Null until VerifyCD first runs; it is set to false at the start of that run and becomes
        /// true only after every check passes, so a failure is also cached.
        /// </summary>
        private bool? Verified;

        public readonly MachoSignature Sig;
        public readonly long CDirOffset;
        public readonly CSCodeDirectory CodeDir;

        public CodeDirectoryDescriptor(MachoSignature sig, long cdirOffs, CSCodeDirectory dir)
        {
            this.Sig = sig;
            this.CDirOffset = cdirOffs;
            this.CodeDir = dir;
            Verified = null;
            GotIdent = false;
            this.IdentifierCache = null;
        }

        /// <summary>
        /// A separate flag, so that a null identifier is also cached and not read again.
        /// </summary>
        private bool GotIdent;
        private string? IdentifierCache;
        public string? Identifier
        {
            get
            {
                if (GotIdent)
                    return IdentifierCache;
                IdentifierCache = ReadIdentifier();
                GotIdent = true;
                return IdentifierCache;
            }
        }

        private string? ReadIdentifier()
        {
            long identOffset = Sig.Offset + CDirOffset + CodeDir.identOffset;
            // The read length is the larger of the blob bytes left after the identifier and 65535.
            int maxLength = (int)Math.Max((CodeDir.Blob!.Length - CodeDir.identOffset), 65535u);
            using (Stream? buffer = Sig.Parent.GetBuffer(identOffset, maxLength))
            {
                if (buffer == null)
                    return null;
                using (BinaryReader br = new BinaryReader(buffer))
                    return FileTypes.MachoFile.ReadString(br, maxLength);
            }
        }

        public IReadOnlyDictionary<int, byte[]> SpecialHashes
        {
            get
            {
                // After a failed verification this returns whatever special hashes were stored
                // before the failing check, which may be none.
                if (Verified == null)
                    VerifyCD();
                return SpecialHashesCache;
            }
        }

        private HashAlgorithm? SelectHash(CSHashType t)
        {
            switch (t)
            {
                case CSHashType.SHA1:
                    return SHA1.Create();
                case CSHashType.SHA256:
                // The truncated variant uses full SHA-256; VerifyCD later cuts the digest down to
                // hashSize. Unlisted types give null, and that makes verification fail.
                case CSHashType.SHA256_TRUNCATED:
                    return SHA256.Create();
                case CSHashType.SHA384:
                    return SHA384.Create();
                default:
                    return default;
            }
        }

        public Stream? CDBuffer()
        {
            Stream? buf = Sig.Parent.GetBuffer(Sig.Offset + CDirOffset, CodeDir.Blob.Length);
            // A short read is treated as unavailable, so callers either get the whole blob or
            // null.
            if (buf == null || buf.Length < CodeDir.Blob.Length)
            {
                buf?.Dispose();
                return null;
            }
            return buf;
        }

        private bool VerifyCD()
        {
            if (Verified != null)
                return Verified.Value;

            Verified = false;
            SpecialHashesCache = new Dictionary<int, byte[]>();

            CSCodeDirectory cd = CodeDir;
            byte[] cdData;
            using (Stream? strm = CDBuffer())
            {
                if (strm == null)
                    return false;
                cdData = new byte[(int)cd.Blob!.Length];
                if (strm.Read(cdData) != cdData.Length)
                    return false;
            }

            if (cd.version < 0x20001 || cd.version > 0x2F000 || cd.hashSize == 0)
                return false;

            // pageSize is stored as a power of two, so 12 means 4096 bytes; 0 means the whole code
            // is hashed as one slot.
            int pageSize = cd.pageSize == 0 ? 0 : 1 << cd.pageSize;
            long specialHashesLength = (long)cd.nSpecialSlots * (long)cd.hashSize;
            if (specialHashesLength > cd.hashOffset)
                return false;
            // Special hashes sit directly before hashOffset. Example: 5 slots of 32 bytes take 160
            // bytes, so a hashOffset of 200 puts them at 40.
            long specialHashesStart = cd.hashOffset - specialHashesLength;
            long allHashesLength = ((long)cd.nSpecialSlots + (long)cd.nCodeSlots) * (long)cd.hashSize;
            if (specialHashesStart + allHashesLength > cdData.Length)
                return false;

            // The slots must cover codeLimit, and codeLimit must lie within the file. For example,
            // codeLimit 10000 with 4096-byte pages needs at least 3 slots.
            if ((long)cd.nCodeSlots * (pageSize == 0 ? (long)cd.codeLimit : pageSize) < (long)cd.codeLimit || ((long)cd.codeLimit) > Sig.Parent.FileSize)
                return false;

            Span<byte> specialAndCodeHashes = cdData.AsSpan((int)specialHashesStart, (int)allHashesLength);
            // Special slots are indexed negatively: with 5 slots, index -5 reads the first hash in
            // the blob and index -1 reads the hash just before hashOffset.
            for (int i = -(int)cd.nSpecialSlots; i <= -1; i++)
                SpecialHashesCache[i] = specialAndCodeHashes.Slice(((int)cd.nSpecialSlots + i) * (int)cd.hashSize, (int)cd.hashSize).ToArray();

            Span<byte> codeHashes = specialAndCodeHashes.Slice((int)cd.nSpecialSlots * (int)cd.hashSize);
            bool okay = true;
            using (HashAlgorithm? hasher = SelectHash(cd.hashType))
            {
                if (hasher == null)
                    return false;
                int curCodeOffs = 0;
                int curSlotSize = pageSize == 0 ? (int)cd.codeLimit : pageSize;
                for (int i = 0; i < cd.nCodeSlots; i++)
                {
                    // The last slot is trimmed to codeLimit. With codeLimit 10000 and 4096-byte
                    // pages, the third slot starts at 8192 and hashes 1808 bytes.
                    if (curCodeOffs + curSlotSize > cd.codeLimit)
                        curSlotSize = (int)cd.codeLimit - curCodeOffs;
                    byte[] thisHash;
                    // Code offsets count from the start of the parent file's buffer, beginning at
                    // 0.
                    using (Stream? strm = Sig.Parent.GetBuffer(curCodeOffs, curSlotSize))
                    {
                        if (strm == null)
                            return false;
                        thisHash = hasher.ComputeHash(strm);
                        if (cd.hashType == CSHashType.SHA256_TRUNCATED)
                        {
                            if (cd.hashSize > thisHash.Length)
                                return false;
                            // Keeps only the first hashSize bytes of the SHA-256 digest, for
                            // example 20 of 32.
                            thisHash = thisHash.AsSpan(0, (int)cd.hashSize).ToArray();
                        }
                    }
                    Span<byte> cchash = codeHashes.Slice(i * (int)cd.hashSize, (int)cd.hashSize);
                    okay &= cchash.SequenceEqual(thisHash);
                    // Stops at the first mismatched page; later pages are not hashed.
                    if (!okay)
                        break;
                    curCodeOffs += curSlotSize;
                }
            }
            if (!okay)
                return false;

            Verified = true;
            return true;
        }

        public byte[]? GetValidCDHash(CSHashType cdHashType)
        {
            // Returns null when verification fails, when the type is NONE or unsupported, or when
            // the blob cannot be read. The digest covers the whole directory blob using the
            // requested type, which may differ from the directory's own hashType.
            if (!VerifyCD())
                return null;
            byte[]? cdh = null;
            if (cdHashType != CSHashType.NONE)
            {
                using (HashAlgorithm? hsh = SelectHash(cdHashType))
                using (Stream? cdBuf = CDBuffer()) {
                    if(hsh != null && cdBuf != null)
                        cdh = hsh.ComputeHash(cdBuf);
                }
            }
            return cdh;
        }
    }
}
