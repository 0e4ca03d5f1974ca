/*
 * Parses an XML string into an XmlDocument.
 */
using System.Xml;
using System.IO;

namespace ManifestNet
{
	public class Manifest
	{
		private Manifest()
		{
		}

		public static XmlDocument ConvertXml(string xmlString)
		{
			XmlDocument xmlDoc = new XmlDocument();
			using (var reader = new XmlTextReader(new StringReader(xmlString)))
			{
				// With namespace processing off, prefixed names stay literal names.
				reader.Namespaces = false;
				xmlDoc.Load(reader);
			}
			return xmlDoc;
		}
	}
}
