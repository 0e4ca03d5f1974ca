/*
 * Moves a stream forward to an absolute position by reading and discarding up to 64 bytes at a
 * time, which needs no seeking.
 */
using System.IO;

namespace ApkVerifier.Structs
{
    internal static class ZipHelper
    {
        internal static void AdvanceToPosition(this Stream stream, long position)
        {
            var diff = position - stream.Position;
            while (diff != 0)
            {
                var temp = diff > 64 ? 64 : (int)diff;
                var readBytes = stream.Read(new byte[64], 0, temp);

                // A zero-byte read means the stream ended before the target position.
                if (readBytes == 0)
                {
                    throw new IOException("UnexpectedEndOfStream");
                }

                diff -= readBytes;
            }
        }
    }
}
