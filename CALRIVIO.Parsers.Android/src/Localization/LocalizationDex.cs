/*
 * Holds the display labels for DEX results under the collection name "dex", following the same
 * pattern as the "apk" collection; each field is a KUIPrimitive built from its English text.
 */
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Android.Localization;


public class LocalizationDex : LocalizationCollection
{
    public override string Name => "dex";

    // --- --- ---
    
    public readonly KUIPrimitive InfoHeader = new KUIPrimitive("Dex Info");
    public readonly KUIPrimitive DetectedCompiler = new KUIPrimitive("Detected Compiler");
    public readonly KUIPrimitive ClassCount = new KUIPrimitive("Class Count");
    public readonly KUIPrimitive MethodCount = new KUIPrimitive("Method Count");
    /// <summary>
    /// NativeMethods shows as "Native Count", which does not match its field name.
    /// </summary>
    public readonly KUIPrimitive NativeMethods = new KUIPrimitive("Native Count");
    public readonly KUIPrimitive ComponentClasses = new KUIPrimitive("Component Classes");
    public readonly KUIPrimitive FileSize = new KUIPrimitive("File Size");
    public readonly KUIPrimitive DexSize = new KUIPrimitive("Dex Size");
}
