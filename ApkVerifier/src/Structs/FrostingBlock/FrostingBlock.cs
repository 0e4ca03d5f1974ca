/*
 * Extracts the signed data, its protobuf, a 32-byte digest, a key index, a disabled flag and the
 * trailing signature from a frosting block by walking varint length fields. Lengths are read two
 * bytes at a time, and the reader steps back one byte whenever the value fits in a single byte.
 * Fields that are never reached stay empty arrays or zero.
 */
using System.IO;
using ApkVerifier.Utils;

namespace ApkVerifier.Structs.FrostingBlock
{
    public class FrostingBlock
    {
        public byte[]? Magic;

        public byte[] SHA2;
        public byte[] Protobuf;
        public byte[] SignedData;
        public byte[] Signature;

        public uint DisabledBit;
        public uint KeyIndex;

        private uint ToVarInt(byte[] value)
        {
            return VarintBitConverter.ToUInt32(value);
        }

        public FrostingBlock(byte[] frostingBlock)
        {
            SHA2 = System.Array.Empty<byte>();
            Protobuf = System.Array.Empty<byte>();
            SignedData = System.Array.Empty<byte>();
            Signature = System.Array.Empty<byte>();
            

            using (var br = new BinaryReader(new MemoryStream(frostingBlock)))
            {
                Magic = br.ReadBytes(4);
                var signedDataLength = ToVarInt(br.ReadBytes(2));
                if (signedDataLength <= 0 || signedDataLength >= frostingBlock.Length)
                    return;
                
                // If the length re-encodes to a single byte, the second byte just read belongs to
                // the next field, so the reader steps back by one.
                if (VarintBitConverter.GetVarintBytes(signedDataLength).Length < 2)
                    br.BaseStream.Position -= 1;
                
                var signedDataStart = br.BaseStream.Position;
                
                var protoBufLength = ToVarInt(br.ReadBytes(2));
                if (VarintBitConverter.GetVarintBytes(protoBufLength).Length < 2)
                    br.BaseStream.Position -= 1;
                
                Protobuf = br.ReadBytes((int)protoBufLength);

                var signedDataArrayLen = ToVarInt(br.ReadBytes(2));
                // Measured from the byte after an assumed one-byte prefix: position 20 after the
                // read and a length of 50 give an end offset of 69.
                var signedDataArrayEnd = br.BaseStream.Position - 1;
                signedDataArrayEnd += signedDataArrayLen;

                // Each pass parses again from the current position and ends at one of the returns,
                // or after 32767 passes.
                for (var i = 0; i < 32767; i++)
                {
                    br.BaseStream.Position -= 1;
                    var sigDataByteStart = ToVarInt(br.ReadBytes(2));
                    br.BaseStream.Position -= 1;
                    // The two position steps cancel out, so the varint is read in place and then
                    // made absolute by adding the current position.
                    sigDataByteStart += (uint)br.BaseStream.Position;

                    if (sigDataByteStart > signedDataArrayEnd || sigDataByteStart <= 0)
                        return;
                    
                    DisabledBit = ToVarInt(br.ReadBytes(1));
                    
                    br.BaseStream.Position -= 1;
                    
                    ToVarInt(br.ReadBytes(2));
                    // The key index is the byte after the disabled flag, just before the digest.
                    br.BaseStream.Position -= 1;
                    KeyIndex = ToVarInt(br.ReadBytes(1));
                    SHA2 = br.ReadBytes(32);
                    br.BaseStream.Position = signedDataStart + signedDataLength;

                    if (ToVarInt(br.ReadBytes(1)) > frostingBlock.Length)
                        return;
                    
                    if (ToVarInt(br.ReadBytes(1)) > frostingBlock.Length)
                        return;

                    Signature = br.ReadBytes(frostingBlock.Length - (int)signedDataLength -
                                             (int)signedDataStart);
                    // Read again from its saved start, so SignedData covers both the protobuf and
                    // the signer array.
                    br.BaseStream.Position = signedDataStart;
                    SignedData = br.ReadBytes((int)signedDataLength);
                }
            }
        }
    }
}
