using System.Text;

namespace ParsersStub
{
    /// <summary>
    /// Base of DexFile, ElfFile, OsxFile (MachoFile/FatFile), ApkInfo and BinaryXml.
    /// Not abstract: FatFile creates `new ParsedFile(buffer, false)` for a non-Mach-O slice.
    /// </summary>
    public class ParsedFile : IDisposable
    {
        private readonly Stream File;
        private bool Closed;

        /// <summary>
        /// Stores the stream and creates Reader; it must not read, validate or call Load():
        /// DexFile/ElfFile set their own fields only after base(...) returns, and BinaryXml builds
        /// a ResourceXml over an empty MemoryStream that is never loaded.
        /// </summary>
        public ParsedFile(Stream file, bool leaveOpen)
        {
            File = file;
            Reader = new BinaryReader(file, Encoding.UTF8, leaveOpen);
            FileSize = file.Length;
        }

        /// <summary>
        /// Plain little-endian BinaryReader over the constructor stream (callers swap with BSwapper).
        /// Disposing it (Close, DexFile.Close) closes the stream only when leaveOpen was false.
        /// </summary>
        protected BinaryReader Reader { get; }

        /// <summary>
        /// Length of the constructor stream, cached, so it can be read after loading. For a fat slice
        /// it is the slice length.
        /// </summary>
        public long FileSize { get; }

        /// <summary>
        /// Overridden by every file type. `protected`, not `protected internal`: the overrides are
        /// declared `protected override`.
        /// </summary>
        protected virtual void Load() { }

        /// <summary>
        /// Route for FormatParser to call the protected Load().
        /// </summary>
        internal void InvokeLoad() => Load();

        /// <summary>
        /// A view (not a copy) onto this file's own stream: offsets count from the start of this
        /// file's stream, the view starts at Position 0 and its Length is the window size.
        /// The caller owns and disposes it; disposing it never closes the underlying stream.
        /// Returns null when the range cannot be served (negative offset or size, offset past
        /// FileSize, file closed); a range that runs past the end is clipped at FileSize
        /// (an empty view is a valid result).
        /// </summary>
        public BarrierStream? GetBuffer(long offset, long size)
        {
            if (Closed || offset < 0 || size < 0 || offset > FileSize)
                return null;
            return new BarrierStream(File, offset, Math.Min(size, FileSize - offset));
        }

        /// <summary>
        /// Whole-file view; never null while the file is open.
        /// </summary>
        public BarrierStream GetBuffer() =>
            GetBuffer(0, FileSize) ?? throw new ObjectDisposedException(GetType().Name);

        /// <summary>
        /// Releases the stream by disposing Reader (closes it only if leaveOpen == false).
        /// Idempotent: ManifestXml closes itself, then ApkInfo closes it again. Parsed data stays
        /// valid after Close. Overridden by FatFile (children first) and MachoFile.
        /// </summary>
        public virtual void Close()
        {
            if (Closed)
                return;
            Closed = true;
            Reader.Dispose();
        }

        /// <summary>
        /// Must reach the virtual Close, as a FatFile is disposed through `using var osx = ...`.
        /// </summary>
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }
    }
}
