using System.Collections.Generic;
using System.Linq;

namespace ManifestNet.Resources
{
	/// <summary>One value of a resource with the language of the configuration it belongs to.</summary>
	public class LangValue
	{
		/// <summary>"" for a configuration without a language, else "en" or "en-rUS".</summary>
		public string Lang;
		public ResValue Val;

		public LangValue(string lang, ResValue val)
		{
			Lang = lang;
			Val = val;
		}
	}

	/// <summary>
	/// A reference to a resource (@type/name), or to a theme attribute (?type/name). The id is
	/// 0xPPTTEEEE: package, type index + 1, entry.
	/// </summary>
	public class RefValue : ResValue
	{
		public uint Id;
		public ResPackage? Pkg;
		public bool IsAttribute;

		public RefValue(uint id, ResPackage? pkg, bool isAttribute = false)
		{
			Id = id;
			Pkg = pkg;
			IsAttribute = isAttribute;
		}

		/// <summary>
		/// The package holding the id: the given one when the package ids match, another package
		/// of its table, or the framework package of BinaryXml.SystemResources.
		/// </summary>
		private ResIdx? Find(ResPackage? pkg)
		{
			var pkgId = Id >> 24;
			ResPackage? res = null;
			if (pkg != null && pkg.Id == pkgId)
				res = pkg;
			else if (pkg == null || !pkg.Owner.Packages.TryGetValue(pkgId, out res))
				BinaryXml.SystemResources.Packages.TryGetValue(pkgId, out res);
			if (res == null || !res.Resources.TryGetValue(Id, out var idx))
				return null;
			return idx;
		}

		/// <summary>
		/// The values of the resource in each configuration, or null when the id is not found.
		/// pkg: the package to resolve against (null: the one the reference was read with);
		/// visited: the ids already followed (null at the start). A value that is itself a
		/// reference is followed: a language-specific one takes the target's value in that
		/// language (or its default), the default one brings the target's values in the languages
		/// this resource does not have itself.
		/// </summary>
		public IEnumerable<LangValue?>? GetAllLangValues(ResPackage? pkg, HashSet<uint>? visited)
		{
			var idx = Find(pkg ?? Pkg);
			if (idx == null)
				return null;
			var seen = visited == null ? new HashSet<uint>() : new HashSet<uint>(visited);
			seen.Add(Id);
			var ownLangs = idx.Values.Select(x => x.Lang).ToList();
			var result = new List<LangValue?>();
			foreach (var v in idx.Values)
			{
				if (!(v.Val is RefValue r) || r.IsAttribute || seen.Contains(r.Id))
				{
					result.Add(v);
					continue;
				}
				var target = r.GetAllLangValues(null, seen)?.Where(x => x != null).Select(x => x!).ToList();
				if (target == null)
					result.Add(v);
				else if (v.Lang == "")
					result.AddRange(target.Where(x => x.Lang == "" || !ownLangs.Contains(x.Lang)));
				else
					result.Add(new LangValue(v.Lang, (target.FirstOrDefault(x => x.Lang == v.Lang) ?? target.FirstOrDefault(x => x.Lang == ""))?.Val ?? r));
			}
			return result;
		}

		/// <summary>@type/name (with "package:" when the resource is in another package), else the hex id.</summary>
		public override string ToString()
		{
			var prefix = IsAttribute ? "?" : "@";
			var idx = Find(Pkg);
			if (idx?.Type == null)
				return prefix + "0x" + Id.ToString("x8");
			return prefix + (idx.Package != Pkg ? idx.Package.Name + ":" : "") + idx.Type + "/" + idx.Name;
		}
	}
}
