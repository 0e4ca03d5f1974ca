/*
 * Builds the developer-mode list shown for one Mach-O signature: a key/value block with the
 * verification flag, then the view each certificate builds of itself, in chain order.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;
using System.Linq;

namespace CALRIVIO.Parsers.Osx.Model
{
    public partial class KMachoSignedData
    {
        /// <summary>
        /// One signature: whether the file verified against it, then its certificate chain.
        /// </summary>
        public KUIVal? ToUI(LocalizationLoader ll, LocalizationMacho loc)
        {
            // A null Certs spreads an empty sequence, so the list then holds just the flag block.
            List<KUIVal> items = [
                new KUIKeyValue()
                {
                    Content = [
                        new KUIKeyValuePair(loc.FileSigned, Signed),
                    ]
                },
                .. Certs?.Select(x => x.ToUI(ll, loc)) ?? []
            ];
            return new KUIList()
            {
                Style = [ListStyle.developerMode],
                Content = items,
            };
        }
    }
}
