/*
 * Holds the DEX files and native ELF libraries found inside an APK and renders them as one boxed
 * section with a sub-list for each kind. Each item's position in its list becomes its UI id, and
 * empty kinds are left out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Android.Model;

[DataContract]
public class KApkBundledFiles : KRawData
{
	[DataMember(Name = "dexs", EmitDefaultValue = false)]
	public List<KApkBundledFileDex> Dexs;
	[DataMember(Name = "elfs", EmitDefaultValue = false)]
	public List<KApkBundledFileElf> Elfs;

	public KApkBundledFiles() : base() { }
	public KApkBundledFiles(List<KApkBundledFileDex> dexs, List<KApkBundledFileElf> elfs)
		=> (Dexs, Elfs) = (dexs, elfs);

	#region GUI
	/// <summary>
	/// Returns null when Dexs is null or empty so the section is dropped; the item index passed to
	/// ToUI keeps nav keys distinct for same-named files.
	/// </summary>
	KUILayoutItem UIDexs(LocalizationLoader ll, LocalizationApk loc)
		=> (Dexs?.Count > 0 && Dexs is not null)
			? new KUIList()
			{
				Name = loc.DexFiles,
				Style = new() { ListStyle.Boxes, ListStyle.DontShowLabels },
				Content = Dexs?.Select((x, i) => x.ToUI(ll, i)).ToList()
			}.WithNavKey()
			: null;

	/// <summary>
	/// Same as the DEX sub-list: null for a missing or empty Elfs list, otherwise one entry per
	/// library keyed by its index.
	/// </summary>
	KUILayoutItem UIElfs(LocalizationLoader ll, LocalizationApk loc)
		=> (Elfs?.Count > 0 && Elfs is not null)
			? new KUIList()
			{
				Name = loc.NativeLibs,
				Style = new() { ListStyle.Boxes, ListStyle.DontShowLabels },
				Content = Elfs?.Select((x, i) => x.ToUI(ll, i)).ToList()
			}.WithNavKey()
			: null;

	/// <summary>
	/// Null sub-lists are filtered out, so with neither kind present the outer list is still
	/// returned, just with no content.
	/// </summary>
	KUIVal ToUI(LocalizationLoader ll, LocalizationApk loc)
		=> new KUIList
		{
			Name = loc.BundledExecutables,
			Style = new() { ListStyle.Boxes },
			Content = new List<KUIVal>
			{
				UIDexs(ll, loc), UIElfs(ll, loc)
			}.Where(x => x is not null).ToList()
		}.WithNavKey();

	public override KUIVal ToUI(LocalizationLoader ll) => ToUI(ll, ll.Load<LocalizationApk>());
	#endregion
}
