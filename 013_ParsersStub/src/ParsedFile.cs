using System.Text;

namespace ParsersStub
{
    /// Base of DexFile, ElfFile, OsxFile (MachoFile/FatFile), ApkInfo and BinaryXml.
    /// Not abstract: FatFile.cs:111 creates `new ParsedFile(buffer, false)` for a non-Mach-O slice.
    public class ParsedFile : IDisposable
    {
        private readonly Stream File;
        private bool Closed;

        /// Stores the stream and creates Reader; it must not read, validate or call Load():
        /// DexFile/ElfFile set their own fields only after base(...) returns, and BinaryXml.cs:35 builds
        /// a ResourceXml over an empty MemoryStream that is never loaded.
        public ParsedFile(Stream file, bool leaveOpen)
        {
            File = file;
            Reader = new BinaryReader(file, Encoding.UTF8, leaveOpen);
            FileSize = file.Length;
        }

        /// Plain little-endian BinaryReader over the constructor stream (callers swap with BSwapper).
        /// Disposing it (Close, DexFile.Close) closes the stream only when leaveOpen was false.
        protected BinaryReader Reader { get; }

        /// Length of the constructor stream, cached (007/008 read it after loading). For a fat slice
        /// it is the slice length.
        public long FileSize { get; }

        /// Overridden by every file type. `protected`, not `protected internal`: the overrides are
        /// declared `protected override`.
        protected virtual void Load() { }

        /// Route for FormatParser to call the protected Load().
        internal void InvokeLoad() => Load();

        /// A view (not a copy) onto this file's own stream: offsets count from the start of this
        /// file's stream, the view starts at Position 0 and its Length is the window size.
        /// The caller owns and disposes it; disposing it never closes the underlying stream.
        /// Returns null when the range cannot be served (negative offset or size, offset past
        /// FileSize, file closed); a range that runs past the end is clipped at FileSize
        /// (an empty view is a valid result).
        public BarrierStream? GetBuffer(long offset, long size)
        {
            if (Closed || offset < 0 || size < 0 || offset > FileSize)
                return null;
            return new BarrierStream(File, offset, Math.Min(size, FileSize - offset));
        }

        /// Whole-file view (ManifestXml.cs:193); never null while the file is open.
        public BarrierStream GetBuffer() =>
            GetBuffer(0, FileSize) ?? throw new ObjectDisposedException(GetType().Name);

        /// Releases the stream by disposing Reader (closes it only if leaveOpen == false).
        /// Idempotent: ManifestXml closes itself, then ApkInfo closes it again. Parsed data stays
        /// valid after Close. Overridden by FatFile (children first) and MachoFile.
        public virtual void Close()
        {
            if (Closed)
                return;
            Closed = true;
            Reader.Dispose();
        }

        /// Must reach the virtual Close (008 disposes a FatFile through `using var osx = ...`).
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }
    }
}
