/*
 * Holds the details of an APK signing certificate as a serializable record, including whether a
 * frosting block is present, validity flags, dates, serial, SHA-1 thumbprint, subject and issuer.
 * The constructor copies each argument into its field unchanged. For display, ToUI loads the APK
 * localization and hands it to a second overload, and DNToUIItem wraps a distinguished name under
 * a caption.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Android.Model;

[DataContract]
public partial class KApkCert : KRawData
{
	/// <summary>
	/// With EmitDefaultValue false, a false flag is left out of the serialized output, so a missing
	/// key reads back as false.
	/// </summary>
	[DataMember(Name = "hasFrostingBlock", EmitDefaultValue = false)]
	public bool Frosting; // Has frosting, not verified
	[DataMember(Name = "valid", EmitDefaultValue = false)]
	public bool Valid; // Validity dates and version are correct
	[DataMember(Name = "version", EmitDefaultValue = false)]
	public int? Version;
	/// <summary>
	/// Null dates, version and strings are also omitted from output rather than written as null.
	/// </summary>
	[DataMember(Name = "validFrom", EmitDefaultValue = false)]
	public DateTime? ValidFrom;
	[DataMember(Name = "validTo", EmitDefaultValue = false)]
	public DateTime? ValidTo;
	[DataMember(Name = "serial", EmitDefaultValue = false)]
	public string SerialNumber;
	[DataMember(Name = "thumbprint", EmitDefaultValue = false)]
	public string Sha1Thumbprint;
	[DataMember(Name = "subject", EmitDefaultValue = false)]
	public string Subject;
	[DataMember(Name = "issuer", EmitDefaultValue = false)]
	public string Issuer;

	public KApkCert() : base() { }
	public KApkCert(
		bool frosting, bool valid,
		int? version,
		DateTime? validFrom,
		DateTime? validTo,
		string serialNumber,
		string sha1Thumbprint,
		string subject,
		string issuer
	)
	{
		Frosting = frosting;
		Valid = valid;
		Version = version;
		ValidFrom = validFrom;
		ValidTo = validTo;
		SerialNumber = serialNumber;
		Sha1Thumbprint = sha1Thumbprint;
		Subject = subject;
		Issuer = issuer;
	}

	#region GUI
	/// <summary>
	/// Wraps a distinguished name in a flat list with the given caption, such as subject or issuer.
	/// </summary>
	KUILayoutItem DNToUIItem(KUIPrimitive caption, string name, LocalizationApk loc)
		=> new KUIList
			{ 
				Name = caption,
				Style = new() { ListStyle.Flat },
				Content = new List<KUIVal>()
				{
					new KUITuple(loc.CertDistName, 
						CleanupString(name)),
				}
			};

	/// <summary>
	/// The localization is loaded here once and passed down, so nested builders reuse it.
	/// </summary>
	public override KUIVal ToUI(LocalizationLoader ll)
		=> ToUI(ll, ll.Load<LocalizationApk>());
	#endregion
}
