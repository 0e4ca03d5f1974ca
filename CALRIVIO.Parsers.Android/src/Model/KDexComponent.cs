/*
 * Pairs a component type string with a name; both are optional and are omitted from serialized
 * output when null.
 */
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Android.Model;


[DataContract]
public class KDexComponent
{
    [DataMember(Name = "type", EmitDefaultValue = false)]
    public string? Type;
    
    [DataMember(Name = "name", EmitDefaultValue = false)]
    public string? Name;
    
    // --- --- ---

    public KDexComponent() { }
    
    public KDexComponent(string? type, string? name)
    {
        Type = type;
        Name = name;
    }
}
