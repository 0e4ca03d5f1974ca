using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public partial class KMachoCert : KRawData
    {
        /// <summary>
        /// With EmitDefaultValue false, a false flag is left out of the serialized data, so readers
        /// must treat a missing "valid" as false.
        /// </summary>
        [DataMember(Name = "valid", EmitDefaultValue = false)]
        public bool Valid;

        [DataMember(Name = "selfSigned", EmitDefaultValue = false)]
        public bool SelfSigned;

        [DataMember(Name = "version", EmitDefaultValue = false)]
        public int? Version;

        [DataMember(Name = "validFrom", EmitDefaultValue = false)]
        public DateTime? ValidFrom;

        [DataMember(Name = "validTo", EmitDefaultValue = false)]
        public DateTime? ValidTo;

        [DataMember(Name = "serial", EmitDefaultValue = false)]
        public string SerialNumber;

        [DataMember(Name = "thumbprint", EmitDefaultValue = false)]
        public string Sha1Thumbprint;

        [DataMember(Name = "shortName", EmitDefaultValue = false)]
        public string ShortName;

        [DataMember(Name = "subject", EmitDefaultValue = false)]
        public string Subject;

        [DataMember(Name = "issuer", EmitDefaultValue = false)]
        public string Issuer;

        /// <summary>
        /// The arguments are stored as given, with no checks, and any of them may be null.
        /// </summary>
        public KMachoCert(bool valid, bool selfSigned, int? version, DateTime? validFrom, DateTime? validTo, String serialNumber,
            string sha1Thumbprint, string shortName, string subject, string issuer)
        {
            Valid = valid;
            SelfSigned = selfSigned;
            Version = version;
            ValidFrom = validFrom;
            ValidTo = validTo;
            SerialNumber = serialNumber;
            Sha1Thumbprint = sha1Thumbprint;
            ShortName = shortName;
            Subject = subject;
            Issuer = issuer;
        }

        /// <summary>
        /// Wraps one distinguished name as a light-text list holding a single (label, cleaned name)
        /// tuple under the given caption.
        /// </summary>
        private KUILayoutItem DNToUIItem(KUIPrimitive caption, string name, LocalizationMacho loc)
        {
            return new KUIList
            {
                Name = caption,
                Style = [ListStyle.LightText],
                Content = [
                        new KUITuple([loc.CertDistName, CleanupString(name)])
                    ]
            };
        }

        /// <summary>
        /// Self-signed wins over validity: a self-signed certificate is shown with the localized
        /// label and a Yellow tag even when Valid is true. Otherwise the text is the bool's string
        /// form, tagged Yellow when true and Red when false.
        /// </summary>
        private KUIPrimitive CertStatus(LocalizationMacho loc)
        {
            if (SelfSigned)
                return loc.SelfSigned.Clone().AddTag(TagControl.Yellow);

            if (Valid)
                return new KUIPrimitive(Valid.ToString()!).AddTag(TagControl.Yellow);

            return new KUIPrimitive(Valid.ToString()!).AddTag(TagControl.Red);
        }

        /// <summary>
        /// Loads the Mach-O localization and hands off to the overload that takes it.
        /// </summary>
        public override KUIVal ToUI(LocalizationLoader ll)
        {
            return ToUI(ll, ll.Load<LocalizationMacho>());
        }
    }
}
