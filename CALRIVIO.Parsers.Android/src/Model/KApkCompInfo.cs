/*
 * Describes one manifest component: its type, name, intent filters, per-locale labels and whether
 * it is the main activity. Empty filter and label collections are skipped on serialization, and
 * the UI shows the component as an expandable list of its intent filters.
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
public class KApkCompInfo : KRawData
{
	[DataMember(Name = "type", EmitDefaultValue = false)]
	public CompType Type;
	[DataMember(Name = "name", EmitDefaultValue = false)]
	public string Name;
	[DataMember(Name = "intentFilters", EmitDefaultValue = false)]
	public List<KApkIntentFilter> Filters;
	[DataMember(Name = "labels", EmitDefaultValue = false)]
	public Dictionary<string, string> Labels;
	[DataMember(Name = "mainActivity", EmitDefaultValue = false)]
	public bool IsMainActivity;

	#region Serialization check conditions
	/// <summary>
	/// ShouldSerialize plus a member name is the convention serializers such as Json.NET check;
	/// here empty collections are skipped as well as null ones.
	/// </summary>
	public bool ShouldSerializeFilters() => Filters is not null && Filters.Count > 0;
	public bool ShouldSerializeLabels() => Labels is not null && Labels.Count > 0;
	#endregion

	/// <summary>
	/// The default constructor starts with an empty filter list because ToUI calls Filters.Select
	/// with no null check; the other constructor keeps whatever is passed, null included.
	/// </summary>
	public KApkCompInfo() : base()
		=> Filters = new List<KApkIntentFilter>();

	public KApkCompInfo(
		CompType type,
		string name, 
		List<KApkIntentFilter> filters,
		Dictionary<string, string> labels,
		bool isMainActivity
	)
	{
		Type = type;
		Name = name;
		Filters = filters;
		Labels = labels;
		IsMainActivity = isMainActivity;
	}

	#region GUI
	/// <summary>
	/// Only the name and filters are rendered: two filters show before expanding, three entries
	/// each, actions before categories, e.g. action MAIN and category LAUNCHER give two tuples.
	/// </summary>
	KUILayoutItem ToUI(LocalizationLoader ll,
		LocalizationApk loc) =>
	new KUIList
	{
		Name = CleanupString(Name),
		Style = new()
		{
			ListStyle.Flat, ListStyle.Expandable
		},
		ItemsToShow = 2,
		Content = Filters.Select(x => new KUIList
		{
			Name = loc.IntentFilter,
			Style = new()
			{
				ListStyle.Flat
			},
			ItemsToShow = 3,
			Content = x.Actions.Select(y => (loc.IFAction, CleanupString(y)))
					.Concat(x.Categories.Select(y => (loc.IFCategory, CleanupString(y))))
					.Select(y => new KUITuple(y.Item1, y.Item2))
					.ToList<KUIVal>()
		
		}).ToList<KUIVal>()
	};

	public override KUILayoutItem ToUI(LocalizationLoader ll)
		=> ToUI(ll, ll.Load<LocalizationApk>());
	#endregion
}
