/*
 * Loads binary XML from a stream, holding the caller's package in Pkg under a lock only while the
 * base loader runs; TryLoad passes Pkg to the type it picks from the first chunk header.
 */
using System.IO;
using ManifestNet.Resources;

namespace ManifestNet
{
    using ParsersStub;
    using static ManifestConstants;

    public class ManifestParser : FormatParser
    {
        private ResPackage? Pkg;

        public new BinaryXml? LoadFromStream(Stream stream, ResPackage pkg, bool leaveOpen)
        {
            ParsedFile? obj;

            lock (this)
            {
                Pkg = pkg;

                try
                {
                    obj = base.LoadFromStream(stream, leaveOpen);
                }
                finally
                {
                    // Cleared even when loading throws, so no later load sees a stale package.
                    Pkg = null;
                }
            }

            if (obj is not BinaryXml xml)
            {
                // Any other parsed result is disposed, since the caller gets null instead.
                obj?.Dispose();

                return null;
            }

            return xml;
        }

        protected override BinaryXml? TryLoad(BinaryReader reader, bool leaveOpen)
        {
            if (reader.BaseStream.Seek(0, SeekOrigin.Begin) != 0)
                throw new IOException();

            var header = ResChunk_header.Read(reader);

            // Rewind so the chosen type reads from the start, header included.
            reader.BaseStream.Seek(0, SeekOrigin.Begin);

            // A RES_TABLE_TYPE header always gets ResourceXml; any other type with headerSize 8
            // gets ManifestXml.
            if (header.type != (ushort)ResType.RES_TABLE_TYPE && header.headerSize < 12)
                return new ManifestXml(reader.BaseStream, Pkg, leaveOpen);

            return new ResourceXml(reader.BaseStream, Pkg, leaveOpen);
        }
    }
}
