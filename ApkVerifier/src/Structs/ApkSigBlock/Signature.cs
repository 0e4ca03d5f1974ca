/*
 * Parses a v2/v3 signer's signatures sequence into algorithm-id and signature pairs, which
 * SchemeVerifier walks one by one. Each length is checked against the bytes still left before
 * anything is read.
 */
using System.Collections.Generic;
using System.IO;

namespace ApkVerifier.Structs.ApkSigBlock
{
    /// <summary>
    /// The signer's signatures sequence: uint32-length-prefixed records, each a uint32 signature
    /// algorithm id and a uint32-length-prefixed signature. Parsing stops at the first record that
    /// does not fit.
    /// </summary>
    public class Signature
    {
        public struct AlgoHash
        {
            public uint AlgorithmId;
            public byte[] Signature;
        }

        public readonly List<AlgoHash> Hashes = new List<AlgoHash>();

        public Signature(byte[] signaturesSequence)
        {
            using (var br = new BinaryReader(new MemoryStream(signaturesSequence)))
            {
                // Fewer than 4 trailing bytes cannot hold a length prefix, so they are ignored.
                while (br.BaseStream.Length - br.BaseStream.Position >= 4)
                {
                    var recordLength = br.ReadUInt32();
                    // A record needs at least 8 bytes for the id and the signature length. A
                    // length of 6, or one larger than the bytes left, ends parsing and keeps the
                    // records already read.
                    if (recordLength < 8 || recordLength > br.BaseStream.Length - br.BaseStream.Position)
                        break;

                    var recordEnd = br.BaseStream.Position + recordLength;
                    var algorithmId = br.ReadUInt32();
                    var signatureLength = br.ReadUInt32();
                    // The signature must end inside its own record, so a bad length cannot read
                    // into the next record.
                    if (signatureLength > recordEnd - br.BaseStream.Position)
                        break;

                    Hashes.Add(new AlgoHash
                    {
                        AlgorithmId = algorithmId,
                        Signature = br.ReadBytes((int)signatureLength)
                    });
                    // Jumping to recordEnd skips any bytes after the signature, so the next length
                    // prefix is read from the right place.
                    br.BaseStream.Position = recordEnd;
                }
            }
        }
    }
}
