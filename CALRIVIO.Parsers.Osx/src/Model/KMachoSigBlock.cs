/*
 * Builds the developer-mode view of a code-signature block. The view is a list holding one entry
 * per signature and, when entitlements are present, the entitlements XML as a code block. The
 * public ToUI loads the Mach-O localization and passes it to the private builders. Each builder
 * returns an item or null, and nulls are dropped before the outer list is built.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public class KMachoSigBlock : KRawData
    {
        [DataMember(Name = "entitlements", EmitDefaultValue = false)]
        public string Entitlements;

        [DataMember(Name = "signatures", EmitDefaultValue = false)]
        public List<KMachoSignedData>? Signatures;

        public KMachoSigBlock(string entitlements, List<KMachoSignedData>? sigs)
        {
            this.Entitlements = entitlements;
            // An empty list is stored as null. It is then left out of serialization, and
            // UISignatures shows the NoSignatures placeholder instead of an empty list.
            this.Signatures = (sigs != null && sigs.Count > 0) ? sigs : null;
        }

        private KUILayoutItem? UIEntitlementsXml(LocalizationLoader ll, LocalizationMacho loc)
        {
            // Null or empty entitlements yield null, so ToUI drops this section entirely.
            if ((Entitlements?.Length ?? 0) == 0) return null;
            return new KUIList()
            {
                Name = loc.Entitlements,
                Style = [ ListStyle.developerMode, ListStyle.plain ],
                Content = [
                    new KUICodeBlock()
                    {
                        ItemsToShow = 20,
                        Language = CodeLanguage.Xml,
                        Content = Entitlements,
                    }
                ],
            }.WithNavKey();
        }

        private KUILayoutItem? UISignatures(LocalizationLoader ll, LocalizationMacho loc)
        {
            var ret = new KUIList()
            {
                Name = loc.Signature,
            };
            ret.Style = [ListStyle.developerMode];
            // Signatures whose ToUI returns null are skipped. The placeholder appears only when
            // Signatures is null, so if every signature is skipped the list is simply empty.
            ret.Content = Signatures?.Select(x => x.ToUI(ll)).Where(x => x!=null).Select(x=>x!).ToList() ?? [loc.NoSignatures];
            return ret.WithNavKey();
        }

        private KUILayoutItem ToUI(LocalizationLoader ll, LocalizationMacho loc)
        {
            List<KUIVal> items = [
                UISignatures(ll, loc),
                UIEntitlementsXml(ll, loc)
            ];
            return new KUIList()
            {
                Name = loc.SignatureBlock,
                Style = [ListStyle.developerMode],
                Content = items.Where(x => x != null).Select(x => x!).ToList(),
            }.WithNavKey();
        }

        public override KUIVal ToUI(LocalizationLoader ll)
        {
            return ToUI(ll, ll.Load<LocalizationMacho>());
        }
    }
}
