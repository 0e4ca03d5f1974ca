/*
 * Recognises Mach-O thin and fat files by their first four bytes and creates the matching file
 * object. TryLoad reads the magic and the word after it as little-endian, rewinds the stream, and
 * picks MachoFile or FatFile with the 64-bit and byte-swap flags that the magic implies.
 * LoadFromStream narrows the base parser's result to OsxFile. IsMachO makes the same magic test
 * without touching a stream.
 */
using System.IO;
using MachoInspector.FileTypes;
using ParsersStub;

namespace MachoInspector
{
    public class MachoParser : FormatParser
    {
        // mach-o/loader.h and mach-o/fat.h, as read in host (little-endian) order
        public const uint MH_MAGIC = 0xfeedface;
        public const uint MH_CIGAM = 0xcefaedfe;
        public const uint MH_MAGIC_64 = 0xfeedfacf;
        public const uint MH_CIGAM_64 = 0xcffaedfe;
        public const uint FAT_MAGIC = 0xcafebabe;
        public const uint FAT_CIGAM = 0xbebafeca;
        public const uint FAT_MAGIC_64 = 0xcafebabf;
        public const uint FAT_CIGAM_64 = 0xbfbafeca;

        // Java class files share 0xcafebabe and carry their version (major >= 45) where a fat
        // header has nfat_arch.
        private const uint MAX_FAT_ARCH = 20;

        /// <summary>
        /// All eight thin and fat magics pass in both byte orders. No nfat_arch limit is applied,
        /// so a Java class file's magic also returns true here.
        /// </summary>
        public static bool IsMachO(uint magic)
        {
            switch (magic)
            {
                case MH_MAGIC:
                case MH_CIGAM:
                case MH_MAGIC_64:
                case MH_CIGAM_64:
                case FAT_MAGIC:
                case FAT_CIGAM:
                case FAT_MAGIC_64:
                case FAT_CIGAM_64:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Hides the base method only to narrow its result; a parsed file that is not an OsxFile
        /// comes back as null through the as cast.
        /// </summary>
        public new OsxFile? LoadFromStream(Stream s, bool leaveOpen)
        {
            return base.LoadFromStream(s, leaveOpen) as OsxFile;
        }

        /// The file is built here and loaded by FormatParser.LoadFromStream afterwards.
        /// BinaryReader reads little-endian, so a *_CIGAM magic means a big-endian file.
        protected override OsxFile? TryLoad(BinaryReader reader, bool leaveOpen)
        {
            Stream s = reader.BaseStream;
            // Eight bytes are needed: the magic plus the nfat_arch word after it. Shorter streams
            // are rejected before either read can throw.
            if (s.Length < 8)
                return null;
            s.Seek(0, SeekOrigin.Begin);
            uint magic = reader.ReadUInt32();
            uint nfat = reader.ReadUInt32();
            // Rewinds so the constructed file reads from the header; the two ReadUInt32 calls left
            // the position at 8.
            s.Seek(0, SeekOrigin.Begin);
            switch (magic)
            {
                case MH_MAGIC:
                    return new MachoFile(s, false, false, leaveOpen);
                case MH_CIGAM:
                    return new MachoFile(s, false, true, leaveOpen);
                case MH_MAGIC_64:
                    return new MachoFile(s, true, false, leaveOpen);
                case MH_CIGAM_64:
                    return new MachoFile(s, true, true, leaveOpen);
                case FAT_MAGIC:
                    // With this magic the count is already in host order and is used as read; a
                    // count of 20 or more is rejected.
                    return nfat < MAX_FAT_ARCH ? new FatFile(s, false, false, leaveOpen) : null;
                case FAT_CIGAM:
                    // Example: a class file starting CA FE BA BE 00 00 00 34 reads as FAT_CIGAM,
                    // and its swapped count is 0x34 = 52, which is not below 20, so the result is
                    // null.
                    return new BSwapper(true).Bswap(nfat) < MAX_FAT_ARCH ? new FatFile(s, false, true, leaveOpen) : null;
                case FAT_MAGIC_64:
                    // The 64-bit fat magics get no count check.
                    return new FatFile(s, true, false, leaveOpen);
                case FAT_CIGAM_64:
                    return new FatFile(s, true, true, leaveOpen);
                default:
                    return null;
            }
        }
    }
}
