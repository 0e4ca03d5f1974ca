using System.Collections.Generic;
using System.Collections.ObjectModel;
#if !NET35
using System.Linq;
#endif

namespace ManifestNet
{
	public class ManifestNode
	{
		public ReadOnlyCollection<ManifestAttr> Attrs { get { return _Attrs.AsReadOnly(); } }
		public ReadOnlyCollection<ManifestNode> Children { get { return _Children.AsReadOnly(); } }

		List<ManifestAttr> _Attrs = new List<ManifestAttr>();
		List<ManifestNode> _Children = new List<ManifestNode>();
		public readonly ManifestXml BaseXml;

		public ManifestNode Parent;
		public string Nsp;
		public string Name;

		public ManifestNode(string namesp, string name, ManifestXml xml, ManifestNode parent)
		{
			this.Nsp = namesp;
			this.Name = name;
			this.BaseXml = xml;
			this.Parent = parent;
		}

		public void AddChild(ManifestNode c)
		{
			_Children.Add(c);
		}

		public void AddAttr(ManifestAttr a)
		{
			_Attrs.Add(a);
		}

		public ManifestAttr GetAttr(string nsp, string name)
		{
			if (nsp != null && BaseXml != null)
				nsp = BaseXml.ResolveNamespace(nsp);
			else
				nsp = null;
			return Attrs.Where(x => x.Name == name && (nsp == null || x.Nsp == nsp)).FirstOrDefault();
		}

		public IEnumerable<ManifestNode> GetChildren(string tagName)
		{
			foreach (var c in Children)
			{
				if (c.Name == tagName)
					yield return c;
				foreach (var c2 in c.GetChildren(tagName))
					yield return c2;
			}
		}

		public override string ToString()
		{
			return $"{Name} (attrs:{Attrs.Count})";
		}
	}
}
