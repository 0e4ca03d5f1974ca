using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MachoInspector.Plist
{
    /// Reads a property list: XML plists are parsed, binary ones ("bplist") are only recognised.
    public class PlistParser : IDisposable
    {
        private static readonly byte[] BinaryMagic = Encoding.ASCII.GetBytes("bplist");

        /// null for no stream; throws XmlException for text that is not XML.
        public PlistFile? LoadFromStream(Stream? s, bool leaveOpen)
        {
            if (s == null)
                return null;
            try
            {
                byte[] head = new byte[BinaryMagic.Length];
                int n = s.Read(head, 0, head.Length);
                s.Seek(0, SeekOrigin.Begin);
                if (n == head.Length && head.AsSpan().SequenceEqual(BinaryMagic))
                    return new PlistFile(PlistFileType.BinaryFile, null);
                // The DOCTYPE is skipped: its DTD is never fetched or expanded.
                XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(s, settings))
                    return new PlistFile(PlistFileType.XmlFile, XDocument.Load(reader));
            }
            finally
            {
                if (!leaveOpen)
                    s.Dispose();
            }
        }

        public void Dispose()
        {
        }
    }
}
