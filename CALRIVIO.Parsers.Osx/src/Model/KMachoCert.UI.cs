/*
 * Renders one Mach-O signing certificate as a developer-mode list named by its cleaned short name.
 * The list holds a key/value group followed by the subject and issuer items built by DNToUIItem.
 * The signed status comes from CertStatus(loc) rather than from a plain flag.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Osx.Model
{
    public partial class KMachoCert
    {
        /// <summary>
        /// One certificate under its short name: status, validity dates, serial and thumbprint,
        /// then the subject and issuer distinguished names.
        /// </summary>
        public KUIVal ToUI(LocalizationLoader ll, LocalizationMacho loc)
        {
            return new KUIList()
            {
                Name = CleanupString(ShortName),
                Style = [ListStyle.developerMode],
                Content = [
                    new KUIKeyValue()
                    {
                        // Dates use the round-trip "o" format. A missing date still gives a
                        // KUIPrimitive, built from a null string, rather than no value. This group
                        // sets no ItemsToShow.
                        Content = [
                            new KUIKeyValuePair(loc.CertSigned, CertStatus(loc)),
                            new KUIKeyValuePair(loc.CertValidFrom, new KUIPrimitive(ValidFrom?.ToString("o")) { Format = PrimitiveFormat.DateTime }),
                            new KUIKeyValuePair(loc.CertValidTo, new KUIPrimitive(ValidTo?.ToString("o")) { Format = PrimitiveFormat.DateTime }),
                            new KUIKeyValuePair(loc.CertSerial, CleanupString(SerialNumber)),
                            new KUIKeyValuePair(loc.CertThumbprint, Sha1Thumbprint),
                        ]
                    },
                    DNToUIItem(loc.CertDistName, Subject, loc),
                    DNToUIItem(loc.CertIssuer, Issuer, loc),
                ]
            }.WithNavKey();
        }
    }
}
