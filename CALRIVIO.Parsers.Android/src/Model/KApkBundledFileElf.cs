/*
 * Pairs a bundled native library name with its parsed ELF data, serialized as "name" and "file",
 * and renders it as one collapsible entry.
 */
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.Parsers.Linux.Model;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Android.Model;

[DataContract]
public class KApkBundledFileElf : KRawData
{
	[DataMember(Name = "name", EmitDefaultValue = false)]
	public string Name;
	[DataMember(Name = "file", EmitDefaultValue = false)]
	public KElfRawData File;

	public KApkBundledFileElf() : base() { }
	public KApkBundledFileElf(string name, KElfRawData file) => (Name, File) = (name, file);

	#region GUI
	/// <summary>
	/// Wraps the ELF UI with the cleaned name and a nav key of index plus name, turning it flat and
	/// expandable; if File is null or its UI is not a KUIList, null is returned.
	/// </summary>
	KUIVal ToUI(LocalizationLoader ll, LocalizationApk loc, int id)
	{
		string name = CleanupString(Name);
		if (File?.ToUI(ll)?
			.WithNavName(name)
			.WithNavKey($"{id}.{name}") is KUIList x)
		{
			x.Name = name;
			x.Style ??= new();
			x.Style.Remove(ListStyle.Boxes);
			x.Style.Add(ListStyle.Flat);
			x.Style.Add(ListStyle.Expandable);
			return x;
		}
		return null;
	}
	public KUIVal ToUI(LocalizationLoader ll, int id) => ToUI(ll, ll.Load<LocalizationApk>(), id);
	public override KUIVal ToUI(LocalizationLoader ll) => ToUI(ll, 0);
	#endregion
}
