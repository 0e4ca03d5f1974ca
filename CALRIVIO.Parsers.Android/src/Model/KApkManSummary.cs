/*
 * Carries the identifying fields read from an APK manifest and renders them as a titled summary
 * block. Every field is nullable and marked EmitDefaultValue = false, so unset values are left out
 * of data-contract serialization. The public ToUI loads the APK label set and hands it to the
 * private overload.
 */
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Android.Model;


[DataContract]
public class KApkManSummary : KRawData
{
    [DataMember(Name = "package", EmitDefaultValue = false)]
    public string? Package;

    [DataMember(Name = "versionCode", EmitDefaultValue = false)]
    public long? VersionCode;

    [DataMember(Name = "versionName", EmitDefaultValue = false)]
    public string? VersionName;

    [DataMember(Name = "minSdk", EmitDefaultValue = false)]
    public long? MinSdk;

    [DataMember(Name = "targetSdk", EmitDefaultValue = false)]
    public long? TargetSdk;

    
    // --- --- ---
    
    public KApkManSummary() { }
    
    
    public KApkManSummary(string? package, long? versionCode, string? versionName, long? minSdk, long? targetSdk)
    {
        Package = package;
        VersionCode = versionCode;
        VersionName = versionName;
        MinSdk = minSdk;
        TargetSdk = targetSdk;
    }

    /// <summary>
    /// Builds one header-styled list titled Summary that holds a single key-value block of five
    /// pairs. Only the two string values go through CleanupString; the numeric ones pass as they
    /// are. ItemsToShow of 10 exceeds the five pairs.
    /// </summary>
    private KUIVal ToUI(LocalizationLoader ll, LocalizationApk loc)
    {
        return new KUIList()
        {
            Name = loc.Summary,
            Style = [ListStyle.HEADER],
            Content =
            [
                new KUIKeyValue()
                {
                    Content =
                    [
                        new KUIKeyValuePair(loc.PackageName, CleanupString(Package)),
                        new KUIKeyValuePair(loc.VersionCode, VersionCode),
                        new KUIKeyValuePair(loc.VersionName, CleanupString(VersionName)),
                        new KUIKeyValuePair(loc.MinSdk, MinSdk),
                        new KUIKeyValuePair(loc.TargetSdk, TargetSdk),
                    ],
                    ItemsToShow = 10
                }
            ]
        };
    }

    public override KUIVal ToUI(LocalizationLoader ll)
    {
        return ToUI(ll, ll.Load<LocalizationApk>());
    }
}
