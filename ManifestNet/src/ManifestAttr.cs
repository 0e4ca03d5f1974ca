/*
 * Holds one attribute of a parsed manifest node: its namespace, name and decoded resource value.
 */
using ManifestNet.Resources;

namespace ManifestNet
{
	public class ManifestAttr
	{
		public string Nsp;
		public string Name;
		public ResValue Value;

		public ManifestAttr(string namesp, string attrName, ResValue val)
		{
			Nsp = namesp;
			Name = attrName;
			Value = val;
		}
	}
}
