/*
 * Locates and splits the APK signing block that sits just before the central directory.
 * GetRawSignatureBlock reads the block's bytes from the zip stream using its trailing magic and
 * size fields. ParseSigBlock walks the length-prefixed id-value pairs of those bytes and builds an
 * ApkSigBlock from the v2, v3 and frosting entries it recognizes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ApkVerifier.Entities;
using ApkVerifier.Structs.ApkSigBlock;
using ApkVerifier.Structs.FrostingBlock;

namespace ApkVerifier.Parser
{
    class ApkSigBlockParser
    {
        public ApkSigBlock ParseSigBlock(byte[] sigBlockData)
        {
            if (sigBlockData == null || sigBlockData.Length < 16)
                return null;
            ApkSignatureV2 SigBlockV2 = null;
            var SigBlockV3 = null as ApkSignatureV3;
            var frosting = null as FrostingBlock;
            int size = sigBlockData.Length;

            using (BinaryReader br = new BinaryReader(new MemoryStream(sigBlockData)))
            {
                // The leading 8-byte size counts every byte after itself, so it must fit in the
                // rest of the array.
                var blockSize = (int)br.ReadUInt64();
                if (sigBlockData.Length < br.BaseStream.Position + blockSize)
                    return null;
                while (br.BaseStream.Position < sigBlockData.Length)
                {
                    var blockLength = br.ReadUInt64();
                    // Parsing stops at the first entry whose length cannot hold a 4-byte id or
                    // runs past the array; pairs with unknown ids are read and skipped, and a
                    // repeated id replaces the earlier value.
                    if (blockLength < 4 || blockLength > (ulong)(sigBlockData.Length - br.BaseStream.Position))
                        break;
                    var block = br.ReadBytes((int)blockLength);
                    var blockType = new byte[4];
                    Array.Copy(block, blockType, 4);
                    switch (BitConverter.ToUInt32(blockType))
                    {
                        case ApkSignatureV2.BLOCK_TYPE:
                            SigBlockV2 = new ApkSignatureV2(block);
                            break;
                        case ApkSignatureV3.BLOCK_TYPE:
                            SigBlockV3 = new ApkSignatureV3(block);
                            break;
                        case 0x2146444E:
                            frosting = new FrostingBlock(block);
                            break;
                    }
                }
            }


            return new ApkSigBlock(SigBlockV2, SigBlockV3, size, frosting);
        }

        public byte[] GetRawSignatureBlock(Stream zipFile, long centralDirectoryOffset)
        {
            var sigBlockMagic = Encoding.UTF8.GetBytes("APK Sig Block 42");

            //central directory offset less than magic block and sigblock length =.=    
            if (centralDirectoryOffset < sigBlockMagic.Length + 8)
                return null;

            using (BinaryReader br = new BinaryReader(zipFile, Encoding.UTF8, true))
            {
                // This moves the shared stream's position; leaveOpen keeps the stream open, but
                // its position afterwards is wherever the last read left it.
                br.BaseStream.Position = centralDirectoryOffset - sigBlockMagic.Length;

                var checkMagic = new byte[sigBlockMagic.Length];
                br.Read(checkMagic, 0, checkMagic.Length);

                if (!checkMagic.SequenceEqual(sigBlockMagic))
                    return null;

                br.BaseStream.Position = centralDirectoryOffset - sigBlockMagic.Length - 8;

                var sigBlockLength = br.ReadUInt64();

                if (sigBlockLength > (ulong)(centralDirectoryOffset - 8) || sigBlockLength > int.MaxValue - 8)
                    return null;

                // The trailing size does not include the leading 8-byte size field: a size of
                // 0x1000 with the central directory at 0x5000 puts the block start at 0x3FF8 and
                // returns 0x1008 bytes.
                var offset = centralDirectoryOffset - (int)sigBlockLength - 8;

                br.BaseStream.Position = offset;

                var lenght = centralDirectoryOffset - offset;
                var rawSigblock = br.ReadBytes((int)lenght);

                br.BaseStream.Position = offset;

                // The block is accepted only when its leading size equals the trailing one.
                if (br.ReadUInt64() == sigBlockLength)
                    return rawSigblock;
            }

            return null;
        }
    }
}
