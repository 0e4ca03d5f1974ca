/*
 * Holds what was found in one bytecode file (compiler name, class and method counts, sizes and
 * component list) as a serializable record and renders it as a UI tree. The public ToUI loads the
 * bytecode localization strings once and hands them to the private ToUI. That method builds the
 * summary key-value block and appends the component section from UIClassTypes only when that call
 * yields a list.
 */
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Android.Model;


/// <summary>
/// Serialized result for one bytecode file; null members are not written.
/// </summary>
[DataContract]
public class KDexRawData : KRawData
{
    /// <summary>
    /// The field name differs from the serialized key: Compiler is written as "detectedCompiler",
    /// so renaming the field does not change the output.
    /// </summary>
    [DataMember(Name = "detectedCompiler", EmitDefaultValue = false)]
    public string? Compiler;
    
    [DataMember(Name = "classes", EmitDefaultValue = false)]
    public long? Classes;
    
    [DataMember(Name = "methods", EmitDefaultValue = false)]
    public long? Methods;
    
    [DataMember(Name = "nativeMethods", EmitDefaultValue = false)]
    public long? NativeMethods;

    /// <summary>
    /// Each component contributes its Type, used for grouping, and its Name, shown after
    /// CleanupString.
    /// </summary>
    [DataMember(Name = "components", EmitDefaultValue = false)]
    public List<KDexComponent>? Components;

    [DataMember(Name = "fileSize", EmitDefaultValue = false)]
    public long? FileSize;
    
    [DataMember(Name = "dexSize", EmitDefaultValue = false)]
    public long? DexSize;
    
    // --- --- ---

    public KDexRawData()
    {
    }

    public KDexRawData(string? compiler, long? classCount, long? methodCount, long? nativeMethodCount,
        List<KDexComponent>? components, long? fileSize, long? dexSize)
    {
        Compiler = compiler;
        Classes = classCount;
        Methods = methodCount;
        NativeMethods = nativeMethodCount;
        Components = components;
        FileSize = fileSize;
        DexSize = dexSize;
    }

    /// <summary>
    /// Returns null for a null or empty component list so the caller drops the section entirely.
    /// </summary>
    private KUIList? UIClassTypes(LocalizationLoader ll, LocalizationDex loc)
    {
        // A null list and an empty list both count as zero here, so either one hides the component
        // section.
        if ((Components?.Count ?? 0) == 0)
        {
            return null;
        }
        
        // Components are grouped by Type. For example, two components of type A and one of type B
        // give two nested lists, A holding two names and B one, ordered by first appearance. The
        // outer list shows 10 groups and each inner list shows 3 names.
        return new KUIList()
        {
            Name = loc.ComponentClasses,
            Style = [ListStyle.COLLECTION, ListStyle.HEADER],
            ItemsToShow = 10,
            Content = Components?
                .GroupBy(x => x.Type)
                .Select(x => (KUIVal)new KUIList()
                {
                    Name = x.Key,
                    Style = [ListStyle.COLLECTION, ListStyle.HEADER],
                    ItemsToShow = 3,
                    Content = x.Select(y => (KUIVal)CleanupString(y.Name)).ToList()
                }).ToList()
        }.WithNavKey();
    }
    
    
    /// <summary>
    /// Counts appear even when null; the component section is added only when UIClassTypes returns
    /// a list.
    /// </summary>
    private KUIList ToUI(LocalizationLoader ll, LocalizationDex loc)
    {
        // The Where filter drops the null that UIClassTypes returns when there are no components,
        // leaving only the key-value block.
        return new KUIList()
        {
            Name = loc.InfoHeader,
            Style = [ListStyle.HEADER, ListStyle.SUMMARY],
            Content = new List<KUIVal?>()
            {
                new KUIKeyValue()
                {
                    // Only the two size values are wrapped in KUIPrimitive with the FileSize
                    // format; the counts and compiler name are passed as raw values.
                    ItemsToShow = 10,
                    Content = [
                        new KUIKeyValuePair(loc.DetectedCompiler, Compiler),
                        new KUIKeyValuePair(loc.ClassCount, Classes),
                        new KUIKeyValuePair(loc.MethodCount, Methods),
                        new KUIKeyValuePair(loc.NativeMethods, NativeMethods),
                        new KUIKeyValuePair(loc.FileSize, new KUIPrimitive(FileSize) { Format = PrimitiveFormat.FileSize}),
                        new KUIKeyValuePair(loc.DexSize, new KUIPrimitive(DexSize) { Format = PrimitiveFormat.FileSize})
                    ]
                },
                UIClassTypes(ll, loc)
            }.Where(x => x != null).Select(x => x!).ToList()
        }.WithNavKey();
    }

    /// <summary>
    /// Narrows the return type to KUIList for callers that need the list directly.
    /// </summary>
    public override KUIList ToUI(LocalizationLoader ll)
    {
        return ToUI(ll, ll.Load<LocalizationDex>());
    }
}
