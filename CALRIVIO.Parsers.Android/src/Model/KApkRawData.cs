/*
 * Gathers the signature, manifest and bundled-file results of an APK and renders them as one
 * top-level list titled with the APK InfoHeader label.
 */
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Android.Model;


[DataContract]
public class KApkRawData : KRawData
{
    [DataMember(Name = "signature", EmitDefaultValue = false)]
    public KApkCert? Signature;
    
    [DataMember(Name = "manifest", EmitDefaultValue = false)]
    public KApkManifest? Manifest;

    [DataMember(Name = "bundledFiles", EmitDefaultValue = false)]
    public KApkBundledFiles? BundledFiles;
    
    // --- --- ---
    
    public KApkRawData() { }
    
    public KApkRawData(KApkCert? cert, KApkManifest? man, KApkBundledFiles? bun)
    {
        Signature = cert;
        Manifest = man;
        BundledFiles = bun;
    }

    /// <summary>
    /// Each part is rendered only if present, and null entries are dropped. The list therefore
    /// holds zero to three sections in the fixed order signature, manifest, bundled files; for
    /// example, with only Manifest set it holds one.
    /// </summary>
    private KUIVal ToUI(LocalizationLoader ll, LocalizationApk loc)
    {
        return new KUIList()
        {
            Name = loc.InfoHeader,
            Style = [ListStyle.HEADER, ListStyle.SUMMARY],
            Content = new List<KUIVal?>()
            {
                Signature?.ToUI(ll),
                Manifest?.ToUI(ll),
                BundledFiles?.ToUI(ll)
            }.Where(x => x != null).Select(x => x!).ToList()
        }.WithNavKey();
    }

    public override KUIVal ToUI(LocalizationLoader ll)
    {
        return ToUI(ll, ll.Load<LocalizationApk>());
    }
}
