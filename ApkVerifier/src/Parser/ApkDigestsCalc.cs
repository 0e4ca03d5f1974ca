/*
 * Computes an APK content digest from the three byte ranges held by SliceApk. The bytes before the
 * signing block, then the central directory, then the end record are each cut into prefixed
 * chunks, and every chunk is hashed with hashAlgorithm. The chunk digests are then concatenated
 * behind a 5-byte header and hashed once more. The order of the ranges and of the chunks within
 * them is part of the hashed content, so changing it changes the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApkVerifier.Crypto;
using ApkVerifier.Utils;

namespace ApkVerifier.Parser
{
    /// <summary>
    /// 计算每个部分的摘要
    /// </summary>
    class ApkDigestsCalc
    {
        /// <summary>
        /// Chunk size of 1 MiB, so a 2.5 MiB range becomes chunks of 1, 1 and 0.5 MiB.
        /// </summary>
        private readonly int CONTENT_DIGESTED_CHUNK_MAX_SIZE_BYTES = 1048576;


        public byte[] GetContentDigests(SliceApk slicedApk, CalcDigestAlgorithm hashAlgorithm)
        {

            var chunkedValues = new List<byte[]>();

            foreach (var itemZip in SliceBufferToChunks(slicedApk.BeforeSignedBytes))
            {
                chunkedValues.Add(HashUtils.CalcHash(itemZip, hashAlgorithm));
            }

            foreach (var itemZip in SliceBufferToChunks(slicedApk.CentralDirectory))
            {
                chunkedValues.Add(HashUtils.CalcHash(itemZip, hashAlgorithm));
            }

            foreach (var itemZip in SliceBufferToChunks(slicedApk.Eocd))
            {
                chunkedValues.Add(HashUtils.CalcHash(itemZip, hashAlgorithm));
            }

            // Header is byte 0x5a followed by the chunk count as four BitConverter bytes, so 3
            // chunks give 5a 03 00 00 00 on a little-endian machine.
            var firstByte = new byte[5];
            Buffer.SetByte(firstByte, 0, 0x5a);
            var arrayLenght = BitConverter.GetBytes(chunkedValues.Count).ToArray();

            Buffer.BlockCopy(arrayLenght, 0, firstByte, 1, arrayLenght.Length);
            var contentBytes = new byte[0];
            // The buffer is sized from the first digest's length, so it relies on every chunk
            // digest having that same length, as happens when all use one hashAlgorithm.
            Array.Resize(ref contentBytes, firstByte.Length + (chunkedValues.First().Length * chunkedValues.Count));
            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(contentBytes)))
            {
                bw.Write(firstByte);
                foreach (var item in chunkedValues)
                {
                    bw.Write(item);
                }
            }

            return HashUtils.CalcHash(contentBytes, hashAlgorithm);

        }

        /// <summary>
        /// Builds the per-chunk header, byte 0xa5 followed by chunkSize as four BitConverter bytes,
        /// which is hashed together with the chunk data.
        /// </summary>
        private byte[] GetChunkPrefix(int chunkSize)
        {
            var chunkPrefix = new byte[5];
            Buffer.SetByte(chunkPrefix, 0, 0xa5);
            Buffer.BlockCopy(BitConverter.GetBytes(chunkSize).ToArray(), 0, chunkPrefix, 1, 4);

            return chunkPrefix;
        }

        private IEnumerable<byte[]> SliceBufferToChunks(byte[] buffer)
        {
            var chunksArray = new List<byte[]>();

            int chunkSize = CONTENT_DIGESTED_CHUNK_MAX_SIZE_BYTES;

            // fittedLen is the size of the short last chunk, or 0 when the length is an exact
            // multiple of the chunk size; an empty buffer yields no chunks at all.
            var fittedLen = buffer.Length % chunkSize;
            var chunkCount = (int)Math.Ceiling((double)buffer.Length / chunkSize);

            using (BinaryReader br = new BinaryReader(new MemoryStream(buffer)))
            {
                for (int i = 0; i < chunkCount; i++)
                {
                    // Switches to the short size only on the last pass: for 1.5 MiB, position 1
                    // MiB plus 0.5 MiB reaches the length on the second pass. With fittedLen 0 the
                    // test never fires, so every chunk stays full.
                    if (br.BaseStream.Position + fittedLen >= br.BaseStream.Length)
                        chunkSize = fittedLen;

                    var chunk = new byte[chunkSize + 5];
                    var chunkPrefix = GetChunkPrefix(chunkSize);

                    Buffer.BlockCopy(chunkPrefix, 0, chunk, 0, chunkPrefix.Length);
                    Buffer.BlockCopy(br.ReadBytes(chunkSize), 0, chunk, 5, chunkSize);

                    chunksArray.Add(chunk);
                }
            }

            return chunksArray;
        }
    }
}
