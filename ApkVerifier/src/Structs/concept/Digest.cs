using System;
using System.IO;

namespace ApkVerifier.Structs.concept
{
    /// <summary>
    /// One entry of the signed data's digests: uint32 signature algorithm id, then a
    /// uint32-length-prefixed content digest. A short record leaves Value shorter or empty.
    /// </summary>
    public class Digest
    {
        public readonly uint AlgorithmId;
        public readonly byte[] Value;

        public Digest(byte[] record)
        {
            Value = Array.Empty<byte>();
            if (record.Length < 8)
                return;

            using (var br = new BinaryReader(new MemoryStream(record)))
            {
                AlgorithmId = br.ReadUInt32();
                var length = br.ReadUInt32();
                Value = br.ReadBytes((int)Math.Min(length, (uint)(record.Length - 8)));
            }
        }
    }
}
