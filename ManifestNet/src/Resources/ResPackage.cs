using System.Collections.Generic;

namespace ManifestNet.Resources
{
	/// <summary>A package of a resource table; Resources is keyed by the full resource id.</summary>
	public class ResPackage
	{
		public string Name;
		public uint Id;
		public ResourceXml Owner;
		public Dictionary<uint, ResIdx> Resources = new Dictionary<uint, ResIdx>();

		public ResPackage(string name, uint id, ResourceXml owner)
		{
			Name = name;
			Id = id;
			Owner = owner;
		}
	}
}
