using System.IO;
using System.Text;
using ParsersStub;

namespace MachoInspector.FileTypes
{
    /// Base of MachoFile and FatFile. Load() is called by MachoParser after construction.
    public abstract class OsxFile : ParsedFile
    {
        private readonly BSwapper Swapper;

        /// For a fat file: fat_arch_64 entries.
        public bool Is64bit { get; }
        /// The data must be swapped to be read on this host.
        public bool IsBigEndian { get; }
        public bool LoadSuccess { get; protected set; }
        public readonly List<Exception> LoadingErrors = new List<Exception>();

        protected OsxFile(Stream file, bool is64Bit, bool isBe, bool leaveOpen) : base(file, leaveOpen)
        {
            Is64bit = is64Bit;
            IsBigEndian = isBe;
            Swapper = new BSwapper(isBe);
        }

        protected ushort Bswap(ushort v) => Swapper.Bswap(v);
        protected uint Bswap(uint v) => Swapper.Bswap(v);
        protected ulong Bswap(ulong v) => Swapper.Bswap(v);

        /// NUL-terminated name from a fixed-size field (segname, sectname).
        public static string GetString(byte[] raw)
        {
            int len = Array.IndexOf(raw, (byte)0);
            return Encoding.UTF8.GetString(raw, 0, len < 0 ? raw.Length : len);
        }
    }
}
