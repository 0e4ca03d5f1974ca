// Stand-in for the outside CommonZip library: only the helpers its callers use that
// System.IO.Compression lacks. All zip reading is done by System.IO.Compression.
using System.IO.Compression;

namespace CommonZip.Zip
{
    public static class ZipArchiveEntryExt
    {
        /// Up to count bytes from the start of the decompressed entry; fewer when the entry is shorter.
        public static byte[] ReadPart(this ZipArchiveEntry entry, int count)
        {
            using var s = entry.Open();
            var buf = new byte[(int)Math.Min(count, entry.Length)];
            int n = s.ReadAtLeast(buf, buf.Length, false);
            return n == buf.Length ? buf : buf[..n];
        }

        /// The whole decompressed entry.
        public static byte[] ReadFully(this ZipArchiveEntry entry)
        {
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
