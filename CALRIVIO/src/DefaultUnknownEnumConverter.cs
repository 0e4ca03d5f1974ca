/*
 * Reads enum values through StringEnumConverter and falls back when that read throws: a nullable
 * enum type yields null, and any other enum type yields the member whose numeric value equals the
 * configured default. The parameterless constructor leaves that default at zero.
 */
using Newtonsoft.Json.Converters;
using System;
using System.Reflection;

public class DefaultUnknownEnumConverter : StringEnumConverter
{
    private readonly int defaultValue;

    public DefaultUnknownEnumConverter()
    {
    }

    public DefaultUnknownEnumConverter(int defaultValue)
    {
        this.defaultValue = defaultValue;
    }

    public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        try
        {
            return base.ReadJson(reader, objectType, existingValue, serializer);
        }
        catch
        {
            Type underlyingType = Nullable.GetUnderlyingType(objectType);

            if (underlyingType != null)
            {
                return null;
            }

            // Enum.Parse accepts a numeric string, so a default of 2 becomes "2" and parses to the
            // member with value 2.
            return Enum.Parse(objectType, $"{defaultValue}");
        }
    }

    public override bool CanConvert(Type objectType)
    {
        // The converter claims only enum types that define the default value, so the fallback
        // parse has a member to return.
        return base.CanConvert(objectType) && objectType.GetTypeInfo().IsEnum && Enum.IsDefined(objectType, defaultValue);
    }
}
