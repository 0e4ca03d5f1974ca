using System.Xml.Linq;

namespace MachoInspector.Plist
{
    public enum PlistFileType
    {
        XmlFile,
        BinaryFile,
    }

    public class PlistFile
    {
        public readonly PlistFileType FileType;
        /// The document of an XML plist; null for a binary one.
        public readonly XDocument? Xml;

        public PlistFile(PlistFileType fileType, XDocument? xml)
        {
            FileType = fileType;
            Xml = xml;
        }
    }
}
