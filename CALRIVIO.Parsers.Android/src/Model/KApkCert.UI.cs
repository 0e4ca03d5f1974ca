using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CALRIVIO.Parsers.Android.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Android.Model;

public partial class KApkCert
{
	#region GUI
	/// <summary>
	/// A validity date in the datetime format, written the way the JSON data writes dates (ISO 8601);
	/// a missing date gives no value.
	/// </summary>
	static KUIPrimitive? UIDate(DateTime? date)
		=> date is null
			? null
			: new KUIPrimitive(date.Value.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture))
				{ Format = PrimitiveFormat.DateTime };

	/// <summary>
	/// The certificate block: whether the signature holds, the validity dates, serial number and
	/// thumbprint, then the subject and issuer names. A name that is absent (no signature) is left out.
	/// </summary>
	KUIVal ToUI(LocalizationLoader ll, LocalizationApk loc)
		=> new KUIList
		{
			Name = loc.Certificate,
			Style = new() { ListStyle.HEADER },
			Content = new List<KUIVal?>
			{
				new KUIKeyValue
				{
					ItemsToShow = 10,
					Content =
					[
						new KUIKeyValuePair(loc.CertSigned, Valid),
						new KUIKeyValuePair(loc.CertValidFrom, UIDate(ValidFrom)),
						new KUIKeyValuePair(loc.CertValidTo, UIDate(ValidTo)),
						new KUIKeyValuePair(loc.CertSerial, CleanupString(SerialNumber)),
						new KUIKeyValuePair(loc.CertThumbprint, Sha1Thumbprint),
					]
				},
				Subject is null ? null : DNToUIItem(loc.CertSubject, Subject, loc),
				Issuer is null ? null : DNToUIItem(loc.CertIssuer, Issuer, loc),
			}.Where(x => x is not null).Select(x => x!).ToList()
		}.WithNavKey();
	#endregion
}
