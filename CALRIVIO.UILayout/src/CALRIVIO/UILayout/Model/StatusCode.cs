/*
 * Declares a four-value status enum that Newtonsoft.Json writes and reads as the lower-camel-case
 * string given in each EnumMember.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CALRIVIO.UILayout.Model
{
	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum StatusCode
	{
		[EnumMember(Value = "none")]
		None,
		[EnumMember ( Value = "ok" )]
		Ok,
		[EnumMember ( Value = "failed" )]
		Failed,
		[EnumMember ( Value = "notSupported" )]
		NotSupported
	}
}
