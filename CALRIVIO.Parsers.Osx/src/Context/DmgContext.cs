/*
 * Recognizes an Apple disk image by its trailer and supplies a CalrivioDmgParser for it. Recognize
 * reads the last 1024 bytes of the stream, and IsDmg searches them for a 'koly' block whose
 * big-endian version and header size pass the checks.
 */
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Context;
using System.Security.Cryptography;
using CALRIVIO.Parsers.Osx.Localization;

namespace CALRIVIO.Parsers.Osx.Context
{
    public class DmgContext : ParserContext
    {
        public override string Name => "Dmg Info";

        public DmgContext(ICalrivioLogger log) : base(log)
        {
        }


        /// <summary>
        /// Tries every offset where a whole 512-byte block still fits, so for the 1024-byte footer
        /// i runs from 0 to 512.
        /// </summary>
        private bool IsDmg(byte[] tail)
        {
            // asume tail is all the data available
            for(int i = 0; i <= tail.Length - 512; i++)
            {
                if(tail[i + 0] == 'k')
                {
                    if(tail[i + 1] == 'o' && tail[i + 2] == 'l' && tail[i + 3] == 'y' )
                    {
                        // big endian encoded 32 bit values
                        byte[] versionBytes = new byte[4];
                        byte[] headerSizeBytes = new byte[4];
                        Array.Copy(tail, i+4, versionBytes, 0, 4);
                        // The bytes are reversed so that BitConverter, on a little-endian host,
                        // reads the big-endian fields correctly: 00 00 00 04 gives version 4, and
                        // 00 00 02 00 gives a header size of 512.
                        Array.Reverse(versionBytes);
                        Array.Copy(tail, i + 8, headerSizeBytes, 0, 4);
                        Array.Reverse(headerSizeBytes);

                        var version = BitConverter.ToUInt32(versionBytes, 0);
                        var headerSize = BitConverter.ToUInt32(headerSizeBytes, 0);
                        // If either value fails this check, the match is skipped and the scan
                        // moves on to the next offset.
                        if(version <= 4 && headerSize == 512)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public override AbstractParser CreateParser(ICalrivioLogger log)
        {
            return new CalrivioDmgParser(log);
        }

        public override bool Recognize(ICalrivioLogger log, ScratchPad data)
        {
            Stream str = data.Data;
            if(str.Length < 1024)
            {
                return false;
            }

            // read data
            byte[] footer = new byte[1024];
            str.Seek(str.Length - 1024, SeekOrigin.Begin);
            int cnt = str.Read(footer, 0, footer.Length);
            // A short read counts as not a disk image.
            if(cnt != 1024)
            {
                return false;
            }

            if(!IsDmg(footer))
            {
                return false;
            }

            return true;
        }
    }
}
