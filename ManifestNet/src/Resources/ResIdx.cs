using System.Collections.Generic;

namespace ManifestNet.Resources
{
	/// <summary>A resource id with its name, its type and its values in each configuration.</summary>
	public class ResIdx
	{
		public ResPackage Package;
		public uint Id;
		public string Name;
		public string? Type;
		public List<LangValue> Values = new List<LangValue>();

		public ResIdx(ResPackage pkg, uint id, string name, string? type)
		{
			Package = pkg;
			Id = id;
			Name = name;
			Type = type;
		}
	}
}
