/*
 * Holds one intent filter's actions, categories and optional priority, which is omitted from
 * output when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Android.Model;

[DataContract]
public class KApkIntentFilter : KApkRawData
{
	[DataMember(Name = "actions", EmitDefaultValue = false)]
	public List<string> Actions;
	[DataMember(Name = "categories", EmitDefaultValue = false)]
	public List<string> Categories;
	[DataMember(Name = "priority", EmitDefaultValue = false)]
	public long? Priority;

	/// <summary>
	/// Empty lists here let KApkCompInfo.ToUI read Actions and Categories without null checks; the
	/// other constructor stores its arguments as given.
	/// </summary>
	public KApkIntentFilter() : base()
	{
		Actions = new List<string>();
		Categories = new List<string>();
	}

	public KApkIntentFilter(
		List<string> actions, 
		List<string> categories, 
		long? priority
	) : base() => (Actions, Categories, Priority) 
		= (actions, categories, priority);
}
