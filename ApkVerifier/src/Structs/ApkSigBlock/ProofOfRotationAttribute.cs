using System.Collections.Generic;
using System.IO;

namespace ApkVerifier.Structs.ApkSigBlock
{
    /// <summary>
    /// The v3 signing certificate lineage: uint32 version, then uint32-length-prefixed nodes. Each
    /// node holds length-prefixed signed data (certificate and algorithm id, see PORSignedData),
    /// uint32 flags, the uint32 algorithm id of the signature by the previous signer and that
    /// length-prefixed signature. A value that ends inside a uint32 throws EndOfStreamException.
    /// </summary>
    public class ProofOfRotationAttribute : SigAttribute
    {
        public readonly uint Version;
        public readonly List<PORLevel> Levels = new List<PORLevel>();

        public ProofOfRotationAttribute(AttrId id, byte[] value) : base(id, value)
        {
            using (var br = new BinaryReader(new MemoryStream(value)))
            {
                Version = br.ReadUInt32();
                while (br.BaseStream.Position < br.BaseStream.Length)
                {
                    var nodeLength = br.ReadUInt32();
                    using (var node = new BinaryReader(new MemoryStream(br.ReadBytes((int)nodeLength))))
                    {
                        var level = new PORLevel();
                        level.signedDataBytes = node.ReadBytes((int)node.ReadUInt32());
                        level.Flags = node.ReadUInt32();
                        level.Signature.AlgorithmId = node.ReadUInt32();
                        level.Signature.Signature = node.ReadBytes((int)node.ReadUInt32());
                        Levels.Add(level);
                    }
                }
            }
        }
    }
}
