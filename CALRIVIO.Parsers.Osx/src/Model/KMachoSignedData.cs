/*
 * Holds one signature's signed flag and certificate chain for serialization. The UI override loads
 * the Mach-O localization and hands it to the localized ToUI overload, whose result may be null.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public partial class KMachoSignedData : KRawData
    {
        [DataMember(Name = "signed", EmitDefaultValue = false)]
        public bool? Signed;

        [DataMember(Name = "chain", EmitDefaultValue = false)]
        public List<KMachoCert>? Certs;

        public KMachoSignedData(bool? signed, List<KMachoCert>? certs)
        {
            this.Signed = signed;
            this.Certs = certs;
        }

        public override KUIVal? ToUI(LocalizationLoader ll)
        {
            return ToUI(ll, ll.Load<LocalizationMacho>());
        }
    }
}
