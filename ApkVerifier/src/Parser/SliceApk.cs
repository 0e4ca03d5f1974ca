/*
 * Copies the three APK regions covered by the content digest out of the stream. These are
 * everything before the signing block, the central directory, and the end record through to the
 * end of the file. ToArray joins them in that order.
 */
using System;
using System.IO;
using System.Text;

namespace ApkVerifier.Parser
{
    public class SliceApk
    {
        public byte[] BeforeSignedBytes;
        public byte[] CentralDirectory;
        public byte[] Eocd;

        public SliceApk(Stream file, long sigBlockOffset, int centralDirectoryOffset, int eocdOffset)
        {
            using (BinaryReader br = new BinaryReader(file, Encoding.UTF8, true))
            {
                Array.Resize(ref BeforeSignedBytes, (int)sigBlockOffset);
                br.BaseStream.Position = 0;
                BeforeSignedBytes = br.ReadBytes((int)sigBlockOffset);

                // The central directory runs up to the end record, so its length is the gap
                // between the two offsets.
                var centralDirectoryLenght = eocdOffset - centralDirectoryOffset;
                Array.Resize(ref CentralDirectory, centralDirectoryLenght);
                br.BaseStream.Position = centralDirectoryOffset;
                CentralDirectory = br.ReadBytes(centralDirectoryLenght);

                var eocdLenght = file.Length - eocdOffset;
                br.BaseStream.Position = eocdOffset;
                Eocd = br.ReadBytes((int)eocdLenght);
                // The signed end record's central directory offset points at the signing block.
                BitConverter.TryWriteBytes(Eocd.AsSpan(16, 4), (uint)sigBlockOffset);
            }
        }

        public byte[] ToArray()
        {
            // The result matches the content that was signed only because the end record's offset
            // field has already been rewritten.
            var contentToVerify = new byte[BeforeSignedBytes.Length + CentralDirectory.Length + Eocd.Length];
            Buffer.BlockCopy(BeforeSignedBytes, 0, contentToVerify, 0, BeforeSignedBytes.Length);
            Buffer.BlockCopy(CentralDirectory, 0, contentToVerify, BeforeSignedBytes.Length, CentralDirectory.Length);
            Buffer.BlockCopy(Eocd, 0, contentToVerify, BeforeSignedBytes.Length + CentralDirectory.Length, Eocd.Length);

            return contentToVerify;
        }
    }
}
