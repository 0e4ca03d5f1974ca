/*
 * Builds a salted SHA-256 hash tree over input fed in pieces, keeps every level in one in-memory
 * buffer, and returns a 40-byte result of root digest plus input length. The constructor sizes the
 * buffer from the combined input length and points a writer at the leaf level. TransformBlock cuts
 * incoming data into 4096-byte chunks and appends one 32-byte digest per chunk, carrying a partial
 * chunk between calls in VerityChunk and Remainder. TransformFinal must come after the last
 * TransformBlock: it hashes the zero-padded tail, then builds each upper level from the one below
 * until the top chunk is reached. All digest writes share Writer's position, so each step depends
 * on where the previous one left it.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using ApkVerifier.Exceptions;
using CommonZip;
using static ApkVerifier.Common;

namespace ApkVerifier.Crypto
{
    /// <summary>
    /// This code is mostly a copy of DigestDataByChunks + related, with addition that it also stores the verity tree's hash blocks in a memory buffer
    /// </summary>
    class VerityTreeBuilderStream : IDisposable
    {
        /// <summary>
        /// Each leaf and tree chunk is this size, and TransformFinal reads the top level as exactly
        /// this many bytes.
        /// </summary>
        public const int VerityChunkSize = 4096;
        /// <summary>
        /// One SHA-256 digest; a 4096-byte chunk holds 128 of them, which sets how fast the levels
        /// shrink.
        /// </summary>
        private const int VerityDigestSize = 32;
        private long SigBlockOffset;
        private int CentralDirectoryCount;
        private int EocdCount;
        /// <summary>
        /// Start of each tree level in VerityBuffer, with the top level at index 0 and the leaf
        /// level at the second-to-last index; the last element is the total buffer size.
        /// </summary>
        private int[] LevelOffset;
        /// <summary>
        /// Hashed ahead of the chunk bytes in every digest, for every level and for the root.
        /// </summary>
        private readonly byte[] _salt = new byte[8];
        private byte[] VerityBuffer;
        private BinaryWriter Writer;
        /// <summary>
        /// Scratch chunk reused for every hash; between TransformBlock calls its first Remainder
        /// bytes hold an unfinished chunk.
        /// </summary>
        private byte[] VerityChunk;
        private int Remainder;
        /// <summary>
        /// Total bytes passed to TransformBlock, used to count leaf digests when padding the leaf
        /// level.
        /// </summary>
        private long DataLength;

        public VerityTreeBuilderStream(
            long sigBlockOffset,
            int centralDirectoryCount,
            int eocdCount)
        {
            SigBlockOffset = sigBlockOffset;
            CentralDirectoryCount = centralDirectoryCount;
            EocdCount = eocdCount;
            // The tree is laid out for exactly this many input bytes, so the bytes later passed to
            // TransformBlock must add up to the same total for the digests and padding to fit
            // their reserved regions.
            LevelOffset = CalculateLevelOffset(
                sigBlockOffset + centralDirectoryCount + eocdCount,
                VerityDigestSize);
            VerityBuffer = new byte[LevelOffset[LevelOffset.Length - 1]];
            Writer = new BinaryWriter(new MemoryStream(VerityBuffer));
            // Leaf digests are written first, at the bottom level; upper levels are filled later
            // into the space before it.
            Writer.BaseStream.Position = LevelOffset[LevelOffset.Length - 2];
            VerityChunk = new byte[VerityChunkSize];
            Remainder = 0;
            DataLength = 0;
        }

        public void TransformBlock(ReadOnlySpan<byte> data)
        {
            // Completes any chunk left over from the previous call before cutting new ones; the
            // returned count is how many bytes of data it used.
            int offset = TransformPrevRemainder(data, false);

            while (offset + VerityChunkSize <= data.Length)
            {
                data.Slice(offset, VerityChunkSize).CopyTo(VerityChunk);
                byte[] hash;
                using (var sha256 = SHA256.Create())
                {
                    sha256.TransformBlock(_salt, 0, _salt.Length, null, 0);
                    sha256.TransformFinalBlock(VerityChunk, 0, VerityChunkSize);
                    hash = sha256.Hash;
                }
                // Digests are appended in chunk order, so Writer's position is always the next
                // free slot of the leaf level.
                Writer.Write(hash);
                offset += VerityChunkSize;
            }
            // store remainder
            int remainder_ = data.Length - offset;
            // If the carried chunk was not completed, offset equals data.Length and this branch is
            // skipped, so Remainder keeps the count TransformPrevRemainder stored.
            if (remainder_ > 0)
            {
                data.Slice(offset, remainder_).CopyTo(VerityChunk);
                Remainder = remainder_;
            }
            DataLength += data.Length;
        }

        public byte[] TransformFinal()
        {
            // Hashes the last partial chunk zero-filled to 4096 bytes; does nothing if the input
            // ended on a chunk boundary.
            TransformPrevRemainder(ReadOnlySpan<byte>.Empty, true);

            // pad records to page size. This ensures that each row is hashed with same size
            var paddingSize = (int)(DivideRoundup(DataLength, VerityChunkSize) * VerityDigestSize % VerityChunkSize);
            if (paddingSize > 0)
            {
                var padding = new byte[VerityChunkSize - paddingSize];
                Writer.Write(padding);
            }

            // Works from the level just above the leaves up to index 0; with only two offsets
            // (input of at most 128 chunks, 524288 bytes) the leaf level is already the top and
            // the loop does not run.
            for (var level = LevelOffset.Length - 3; level >= 0; level--)
            {
                Writer.BaseStream.Position = LevelOffset[level];
                // The input of this pass is the whole padded level below, so its length is a
                // multiple of 4096; in the 1,000,000-byte case level 0 hashes 8192 bytes into 64
                // bytes at offset 0.
                Span<byte> levelData = new Span<byte>(VerityBuffer, LevelOffset[level + 1], LevelOffset[level + 2] - LevelOffset[level + 1]);
                DigestDataByChunks(levelData);

                // pad records to page size. This ensures that each row is hashed with same size
                paddingSize = (int)(DivideRoundup(levelData.Length, VerityChunkSize) * VerityDigestSize % VerityChunkSize);
                if (paddingSize > 0)
                {
                    var padding = new byte[VerityChunkSize - paddingSize];
                    Writer.Write(padding);
                }
            }

            // at VerityBuffer[0..4095] resides the top level, padded with 0 to page size
            byte[] rootHash = new Span<byte>(VerityBuffer, 0, VerityChunkSize).ToArray();
            byte[] firstLevelHash;
            using (var sha256 = SHA256.Create())
            {
                sha256.TransformBlock(_salt, 0, _salt.Length, null, 0);
                sha256.TransformFinalBlock(rootHash, 0, rootHash.Length);
                firstLevelHash = sha256.Hash;
            }
            // Result layout: the 32-byte root digest followed by an 8-byte length.
            var verityRootHash = new byte[40];
            Buffer.BlockCopy(firstLevelHash, 0, verityRootHash, 0, firstLevelHash.Length);

            // write verity data size
            long offsetForSizing = SigBlockOffset + CentralDirectoryCount + EocdCount;
            // Writes the input length as a long in the platform's byte order into the last 8
            // bytes, which exactly fit it.
            BitConverter.TryWriteBytes(verityRootHash.AsSpan(firstLevelHash.Length), offsetForSizing);
            return verityRootHash;
        }

        /// <summary>
        /// Returns how many bytes of data went into the carried chunk, or 0 when nothing was
        /// carried. With final false and too little data to fill it, all data is absorbed and no
        /// digest is written; with final true the chunk is zero-filled and hashed, so the last leaf
        /// covers a full 4096 bytes.
        /// </summary>
        private int TransformPrevRemainder(ReadOnlySpan<byte> data, bool final)
        {
            int offset = 0;
            if (Remainder > 0)
            {
                // TransformBlock with remaining data from previous call
                int amountToCopy = Math.Min(data.Length, VerityChunkSize - Remainder);
                data.Slice(0, amountToCopy).CopyTo(new Span<byte>(VerityChunk, Remainder, amountToCopy));
                offset += amountToCopy;
                Remainder += amountToCopy;
                if (Remainder < VerityChunkSize)
                {
                    if (!final)
                    {
                        return offset; // more data comes next time
                    }
                    // clear remaining data in the 4KiB chunk
                    Array.Clear(VerityChunk, Remainder, VerityChunk.Length - Remainder);
                }
                byte[] hash;
                using (var sha256 = SHA256.Create())
                {
                    sha256.TransformBlock(_salt, 0, _salt.Length, null, 0);
                    sha256.TransformFinalBlock(VerityChunk, 0, VerityChunkSize);
                    hash = sha256.Hash;
                }
                Writer.Write(hash);
                // Reset so the next call starts with an empty chunk.
                Remainder = 0;
            }
            return offset;
        }

        /// <summary>
        /// Adapted from ApkVerityBuilder.generateApkVerity. 
        /// Handles splitting of data in byte array and hashes them by chunks.
        /// Hashes then written to the verity buffer
        /// </summary>
        /// <param name="data">Data the is validated</param>
        private void DigestDataByChunks(ReadOnlySpan<byte> data)
        {
            // Digests land wherever Writer currently points, so the caller must first set the
            // level's start position. A trailing partial chunk is hashed over its own length only,
            // without zero fill.
            int dataSize = data.Length;
            int offset = 0;
            while (offset + VerityChunkSize <= dataSize)
            {
                data.Slice(offset, VerityChunkSize).CopyTo(VerityChunk);
                byte[] hash;
                using (var sha256 = SHA256.Create())
                {
                    sha256.TransformBlock(_salt, 0, _salt.Length, null, 0);
                    sha256.TransformFinalBlock(VerityChunk, 0, VerityChunkSize);
                    hash = sha256.Hash;
                }
                Writer.Write(hash);
                offset += VerityChunkSize;
            }
            int remaining = dataSize % VerityChunkSize;
            if (remaining > 0)
            {
                data.Slice(offset, remaining).CopyTo(VerityChunk);
                byte[] hash;
                using (var sha256 = SHA256.Create())
                {
                    sha256.TransformBlock(_salt, 0, _salt.Length, null, 0);
                    sha256.TransformFinalBlock(VerityChunk, 0, remaining);
                    hash = sha256.Hash;
                }
                Writer.Write(hash);
            }
        }

        public void Dispose()
        {
            // Disposing the writer also closes the MemoryStream over VerityBuffer, so call this
            // only after TransformFinal.
            Writer.Dispose();
        }

        /// <summary>
        /// Adapted from ApkSigningBlockUtils.calculateLevelOffset
        /// Calculates level offsets
        /// </summary>
        /// <param name="dataSize">size of the data</param>
        /// <param name="digestSize">size of a single digest in the verity hash tree</param>
        /// <returns>array of level offsets</returns>
        private static int[] CalculateLevelOffset(long dataSize, int digestSize)
        {
            // Collects level sizes bottom-up: each level holds one digest per 4096-byte chunk of
            // the level below, rounded up to whole chunks, until a level's digests fit in one
            // chunk.
            ArrayList levelSize = new ArrayList();
            while (true)
            {
                var chunkCount = DivideRoundup(dataSize, VerityChunkSize);
                var size = VerityChunkSize * DivideRoundup(
                    chunkCount * digestSize,
                    VerityChunkSize);
                levelSize.Add(size);
                if (chunkCount * digestSize <= VerityChunkSize)
                {
                    break;
                }
                dataSize = chunkCount * digestSize;
            }

            // Offsets are built in reverse so the top level sits at 0; for 1,000,000 bytes the
            // sizes 8192 and 4096 give offsets 0, 4096 and 12288.
            var levelOffsets = new int[levelSize.Count + 1];
            levelOffsets[0] = 0;
            for (var i = 0; i < levelSize.Count; i++)
            {
                // The ArrayList holds boxed longs; Convert.ToInt32 throws OverflowException if a
                // level size exceeds int range.
                levelOffsets[i + 1] = levelOffsets[i] + Convert.ToInt32(levelSize[levelSize.Count - i - 1]);
            }
            return levelOffsets;
        }

        /// <summary>
        /// Ceiling division for non-negative values: 4097 over 4096 gives 2, and 0 gives 0.
        /// </summary>
        private static long DivideRoundup(long dividend, long divisor)
            => (dividend + divisor - 1) / divisor;
    }
}
