/*
 * Holds the display labels for APK results under the collection name "apk". KApkManSummary and
 * KApkRawData fetch it with LocalizationLoader.Load<LocalizationApk>() and use its fields as list
 * titles and key names. Each field is a KUIPrimitive built from its English text.
 */
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Android.Localization;


public class LocalizationApk : LocalizationCollection
{
    public override string Name => "apk";

    // --- --- ---

    public readonly KUIPrimitive InfoHeader = new KUIPrimitive("Apk Info");
    public readonly KUIPrimitive Summary = new KUIPrimitive("Summary");
    public readonly KUIPrimitive Permissions = new KUIPrimitive("Permissions");
    public readonly KUIPrimitive AllActivities = new KUIPrimitive("All Activities");
    public readonly KUIPrimitive MainActivities = new KUIPrimitive("Main Activities");
    public readonly KUIPrimitive Receivers = new KUIPrimitive("Receivers");
    public readonly KUIPrimitive Services = new KUIPrimitive("Services");
    public readonly KUIPrimitive Providers = new KUIPrimitive("Providers");
    public readonly KUIPrimitive Manifest = new KUIPrimitive("Manifest");
    public readonly KUIPrimitive DexFiles = new KUIPrimitive("Dex Files");
    public readonly KUIPrimitive NativeLibs = new KUIPrimitive("Native Libs");
    public readonly KUIPrimitive BundledExecutables = new KUIPrimitive("Bundled Executables");
    /// <summary>
    /// This field and the three after it, through TargetSdk, are the keys of the five pairs in
    /// KApkManSummary's summary block.
    /// </summary>
    public readonly KUIPrimitive PackageName = new KUIPrimitive("Package Name");
    public readonly KUIPrimitive VersionCode = new KUIPrimitive("Version Code");
    public readonly KUIPrimitive VersionName = new KUIPrimitive("Version Name");
    public readonly KUIPrimitive MinSdk = new KUIPrimitive("Min SDK");
    public readonly KUIPrimitive TargetSdk = new KUIPrimitive("Target SDK");
    public readonly KUIPrimitive IntentFilter = new KUIPrimitive("Intent Filter");
    /// <summary>
    /// IFAction and IFCategory carry only the short texts "Action" and "Category", unlike the
    /// longer IntentFilter label.
    /// </summary>
    public readonly KUIPrimitive IFAction = new KUIPrimitive("Action");
    public readonly KUIPrimitive IFCategory = new KUIPrimitive("Category");
    public readonly KUIPrimitive LocalizedComponents = new KUIPrimitive("Localized Names");
    public readonly KUIPrimitive ComponentType = new KUIPrimitive("Component Type");
    /// <summary>
    /// ComponentName's text is just "Name", which differs from its field name.
    /// </summary>
    public readonly KUIPrimitive ComponentName = new KUIPrimitive("Name");
    public readonly KUIPrimitive DefaultLang = new KUIPrimitive("Default");
    /// <summary>
    /// Certificate and the Cert-prefixed fields after it label certificate details: signing state,
    /// validity dates, serial, thumbprint, subject, issuer and distinguished name.
    /// </summary>
    public readonly KUIPrimitive Certificate = new KUIPrimitive("Certificate");
    public readonly KUIPrimitive CertSigned = new KUIPrimitive("Signed");
    public readonly KUIPrimitive CertValidFrom = new KUIPrimitive("Valid From");
    public readonly KUIPrimitive CertValidTo = new KUIPrimitive("Valid To");
    public readonly KUIPrimitive CertSerial = new KUIPrimitive("Serial Number");
    public readonly KUIPrimitive CertThumbprint = new KUIPrimitive("Thumbprint");
    public readonly KUIPrimitive CertSubject = new KUIPrimitive("Certificate Subject");
    public readonly KUIPrimitive CertIssuer = new KUIPrimitive("Certificate Issuer");
    public readonly KUIPrimitive CertDistName = new KUIPrimitive("Distinguished Name");
    /// <summary>
    /// Unlike most labels here, this text is in sentence case.
    /// </summary>
    public readonly KUIPrimitive DangerousPermission = new KUIPrimitive("Dangerous permission");
    public readonly KUIPrimitive Xml = new KUIPrimitive("Xml");

}
