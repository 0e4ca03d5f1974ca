/*
 * Reads a fat (multi-architecture) container and parses each of its slices. Load reads the
 * FatHeader, passes its architecture count through Bswap, then runs ParseFat. ParseFat walks the
 * architecture table and reads each 32- or 64-bit record into one common FatArch64Header shape. It
 * bounds-checks the slice against the stream length and hands a buffer of that slice to
 * MachoParser. Results accumulate in FatChildren, which Close disposes and clears, and parse
 * failures go into LoadingErrors instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MachoInspector.MachoStructs;
using ParsersStub;

namespace MachoInspector.FileTypes
{
    public class FatFile : OsxFile
    {
        FatHeader _Header;
        readonly List<ChildFile> FatChildren;

        public FatHeader Header => _Header;
        public IReadOnlyCollection<ChildFile> Children => FatChildren.AsReadOnly();
        /// <summary>
        /// Skips children whose File is null or a non-Mach-O ParsedFile.
        /// </summary>
        public IEnumerable<MachoFile> ValidChildren => FatChildren.Select(x => x.File as MachoFile).Where(x => x != null);

        internal FatFile(Stream file, bool is64Bit, bool isBe, bool leaveOpen) : base(file, is64Bit, isBe, leaveOpen)
        {
            FatChildren = new List<ChildFile>();
        }

        protected override void Load()
        {
            try
            {
                _Header = Reader.ReadStructFast<FatHeader>();
                // The loop in ParseFat uses NFatArch as its count, so it must be converted before
                // ParseFat runs.
                _Header.NFatArch = Bswap(_Header.NFatArch);

                ParseFat();

                LoadSuccess = true;
            }
            catch (Exception ex)
            {
                LoadingErrors.Add(new MachoParsingException("Fat parsing failed", ex));
            }
        }

        /// <summary>
        /// Both record widths are copied into FatArch64Header, so ParseFat handles a single shape
        /// whichever layout Is64bit selects.
        /// </summary>
        FatArch64Header LoadFatHeader()
        {
            FatArch64Header ret = new();
            if (Is64bit)
            {
                var header = Reader.ReadStructFast<FatArch64Header>();
                ret.cputype = Bswap(header.cputype);
                ret.cpusubtype = Bswap(header.cpusubtype);
                ret.offset = Bswap(header.offset);
                ret.size = Bswap(header.size);
                ret.align = Bswap(header.align);
            }
            else
            {
                var header = Reader.ReadStructFast<FatArchHeader>();
                ret.cputype = Bswap(header.cputype);
                ret.cpusubtype = Bswap(header.cpusubtype);
                ret.offset = Bswap(header.offset);
                ret.size = Bswap(header.size);
                ret.align = Bswap(header.align);
            }
            return ret;
        }

        void ParseFat()
        {
            FatChildren.Clear();
            long headerSize = Is64bit ? Marshal.SizeOf(typeof(FatArch64Header)) : Marshal.SizeOf(typeof(FatArchHeader));
            long baseOffset = Marshal.SizeOf(typeof(FatHeader));
            long streamLength = Reader.BaseStream.Length;
            using MachoParser parser = new();
            for (int i = 0; i < _Header.NFatArch; i++)
            {
                // Each entry's position comes from its index, independent of where the previous
                // iteration left the reader; with header size B and record size H, entry 2 starts
                // at B + 2H.
                long entryOffset = baseOffset + (i * headerSize);
                // A truncated table ends the loop, and entries past that point get no ChildFile.
                if (entryOffset + headerSize > streamLength)
                {
                    LoadingErrors.Add(new MachoParsingException("Fat architecture count exceeds file size", new EndOfStreamException()));
                    break;
                }

                // Starts at -1 so a failure before the record is read still produces a placeholder
                // child.
                long offset = -1;
                try
                {
                    Reader.BaseStream.Seek(entryOffset, SeekOrigin.Begin);
                    var header = LoadFatHeader();
                    offset = (long)header.offset;
                    long size = (long)header.size;
                    // The size is compared with streamLength - offset rather than offset + size,
                    // so the sum cannot overflow. For example, length 1000, offset 900 and size
                    // 200 fails because 200 > 100.
                    if (offset < 0 || size < 0 || offset > streamLength || size > streamLength - offset)
                        throw new EndOfStreamException("Fat entry lies outside the file");

                    var buffer = GetBuffer(offset, size);
                    var entry = parser.LoadFromStream(buffer, false);
                    if (entry is MachoFile machoFile)
                        FatChildren.Add(new ChildFile(offset, machoFile));
                    else
                    {
                        // A non-Mach-O result is released, but the raw slice is kept as a
                        // ParsedFile.
                        entry?.Dispose();
                        FatChildren.Add(new ChildFile(offset, buffer != null ? new ParsedFile(buffer, false) : null));

                    }
                }
                catch (Exception ex)
                {
                    // A null-file entry keeps one child per attempted table entry.
                    FatChildren.Add(new ChildFile(offset, null));
                    LoadingErrors.Add(new MachoParsingException("Failed parsing fat children", ex));
                }
            }
        }

        public override void Close()
        {
            // Children are disposed before the list is cleared and before the base stream is
            // closed.
            foreach (ChildFile child in Children)
                child.File?.Dispose();
            FatChildren.Clear();
            base.Close();
        }
        public override string ToString()
        {
            return $"Fat for {string.Join(",", Children.Where(x => x.File is MachoFile).Select(x => (x.File as MachoFile).Header.CpuType.ToString().Replace("CPU_TYPE_", "")))} ({(Is64bit ? "x64" : "x32")}, {(IsBigEndian ? "BE" : "LE")}{(LoadSuccess ? "" : ", load failed")})";
        }
    }
}
