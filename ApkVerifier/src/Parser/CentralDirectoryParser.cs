/*
 * Finds the zip end-of-central-directory record of an APK stream and parses it into an ApkHeader.
 * The tail of the stream is first searched for the record signature to get its offset, and the
 * record is then read from that offset. Both steps move the caller's stream position, and the
 * stream is left open.
 */
using System.IO;
using System.Text;
using ApkVerifier.Structs.ZipBlocks;
using ApkVerifier.Utils;

namespace ApkVerifier.Parser
{
    public class ApkHeader
    {
        public int EocdOffset;
        public ZipEndOfCentralDirectoryBlock Eocd;
    }

    class CentralDirectoryParser
    {
        public ApkHeader GetApkHeaders(Stream rawApkFile)
        {
            using (BinaryReader rawApkReader = new BinaryReader(rawApkFile, Encoding.UTF8, true))
            {
                var eocdOffset = GetEocdOffset(rawApkReader);
                var eocd = ParseEocd(rawApkReader, eocdOffset);

                return new ApkHeader
                {
                    EocdOffset = eocdOffset,
                    Eocd = eocd
                };
            }
        }

        private int GetEocdOffset(BinaryReader br)
        {
            var eocdFinderSearch = new BoyerMoore(new byte[] { 0x50, 0x4b, 0x05, 0x06 });

            var streamLenght = (int)br.BaseStream.Length;
            // Scans at most the last 65535 bytes, or the whole stream if it is shorter.
            int bufferSize = 65535;

            if (streamLenght < bufferSize)
                bufferSize = streamLenght;

            var bytesBuffer = new byte[bufferSize];

            br.BaseStream.Seek(-bufferSize, SeekOrigin.End);
            br.Read(bytesBuffer, 0, bytesBuffer.Length);

            // The end record is the last match; earlier ones can be inside entry data.
            var pos = -1;
            for (var found = eocdFinderSearch.Search(bytesBuffer, 0); found >= 0;
                 found = eocdFinderSearch.Search(bytesBuffer, found + 1))
                pos = found;
            if (pos < 0)
                throw new InvalidDataException("No zip end of central directory record");

            // Converts the buffer index into a file offset: with a 100000-byte stream and a match
            // at 65513, the record starts at 100000 - 22 = 99978.
            return streamLenght - (bufferSize - pos);
        }

        private ZipEndOfCentralDirectoryBlock ParseEocd(BinaryReader br, int eocdOffset)
        {
            br.BaseStream.Position = eocdOffset;

            // The success flag is not checked; eocd is whatever TryReadBlock writes to its out
            // parameter.
            ZipEndOfCentralDirectoryBlock.TryReadBlock(br, out var eocd);
            return eocd;
        }
    }
}
