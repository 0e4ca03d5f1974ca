// Stand-in for the outside CommonZip library: a read-only stream over a zip entry's decompressed
// data whose Length is the entry's uncompressed size (a deflate stream has no Length).
using System.IO.Compression;

namespace CommonZip.Zip
{
    public class ZipEntryStream : Stream
    {
        private readonly Stream Inner;
        private readonly long Size;
        private long Pos;

        public ZipEntryStream(ZipArchiveEntry entry)
        {
            Inner = entry.Open();
            Size = entry.Length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => Size;
        public override long Position { get => Pos; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = Inner.Read(buffer, offset, count);
            Pos += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
