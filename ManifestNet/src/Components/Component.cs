using System.Collections.Generic;

namespace ManifestNet.Components
{
	/// <summary>
	/// An application component of the manifest: its kind, fully qualified class name, the node
	/// it was read from, its meta-data by name and its intent filters.
	/// </summary>
	public class Component
	{
		public ComponentType Type;
		public string Name;
		public ManifestNode? Node;
		public Dictionary<string, MetaData> Meta;
		public List<IntentFilter> IntentFilters = new List<IntentFilter>();

		public Component(ComponentType type, string name, ManifestNode node, Dictionary<string, MetaData> meta)
		{
			Type = type;
			Name = name;
			Node = node;
			Meta = meta;
		}
	}
}
