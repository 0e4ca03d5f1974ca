/*
 * Enums for commands and response statuses, read and written as JSON by Newtonsoft.Json using the
 * lowercase EnumMember strings.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace CALRIVIO.UtilityEngine.Parallel;

/// <summary>
/// The custom converter is built with ScannerCommand.Unknown as its constructor argument.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(DefaultUnknownEnumConverter), new object[] { ScannerCommand.Unknown })]
public enum ScannerCommand
{
	[EnumMember(Value = "unknown")]
	Unknown,
	[EnumMember(Value = "ping")]
	Ping,
	[EnumMember(Value = "scan")]
	Scan,
	[EnumMember(Value = "exit")]
	Exit,
	[EnumMember(Value = "terminate")]
	Terminate,
}

/// <summary>
/// Statuses serialize as their EnumMember strings, for example Done becomes "done".
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum ResponseStatus
{
	[EnumMember(Value = "unknown")]
	Unknown,
	[EnumMember(Value = "ready")]
	Ready,
	[EnumMember(Value = "done")]
	Done,
	[EnumMember(Value = "failed")]
	Failed,
}
