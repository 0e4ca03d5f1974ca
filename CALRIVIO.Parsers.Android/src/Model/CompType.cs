/*
 * Lists Android component kinds. The StringEnumConverter with EnumMember values makes
 * Newtonsoft.Json write them as lowercase strings such as "activity_alias" instead of numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Android.Model;


[JsonConverter(typeof(StringEnumConverter))]
public enum CompType{
    [EnumMember(Value = "unknown")] UNKNOWN = 0,
    [EnumMember(Value = "application")] APPLICATION = 1,
    [EnumMember(Value = "activity")] ACTIVITY = 2,
    [EnumMember(Value = "receiver")] RECEIVER = 3,
    [EnumMember(Value = "service")] SERVICE = 4,
    [EnumMember(Value = "provider")] PROVIDER = 5,
    [EnumMember(Value = "activity_alias")] ACTIVITY_ALIAS = 6,
}
