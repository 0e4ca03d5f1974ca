/*
 * Holds the header-level summary of a Mach-O file: type, magic, architecture, name, entry point,
 * segment count, flags and file size. Null fields are omitted when serialized. The UI override
 * loads the Mach-O localization and delegates to the localized ToUI overload.
 */
using CALRIVIO.Parsers.Osx.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Osx.Model
{
    [DataContract]
    public partial class KMachoSummary : KRawData
    {
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string FileType;

        [DataMember(Name = "magic", EmitDefaultValue = false)]
        public uint? Magic;

        [DataMember(Name = "arch", EmitDefaultValue = false)]
        public string Arch;

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name;

        [DataMember(Name = "entrypoint", EmitDefaultValue = false)]
        public ulong? EntryPoint;

        [DataMember(Name = "segmentCount", EmitDefaultValue = false)]
        public int? Segments;

        [DataMember(Name = "flags", EmitDefaultValue = false)]
        public List<string> Flags;

        [DataMember(Name = "fileSize", EmitDefaultValue = false)]
        public long? FileSize;

        public KMachoSummary()
        {
            // Starts Flags as an empty list after parameterless construction. The other
            // constructor stores whatever flags it is given, including null.
            Flags = new List<string>();
        }

        public KMachoSummary(string fileType, uint? magic, string arch, string selfName, ulong? entryPoint, int? segments, List<string> flags, long? fileSize)
        {
            this.FileType = fileType;
            this.Magic = magic;
            this.Arch = arch;
            this.Name = selfName;
            // ulong.MaxValue is stored as null, so it is omitted from serialization. For example,
            // 0x100003f50 is kept as is, while 0xFFFFFFFFFFFFFFFF becomes null.
            this.EntryPoint = entryPoint == ulong.MaxValue ? null : entryPoint;
            this.Segments = segments;
            this.Flags = flags;
            this.FileSize = fileSize;
        }

        public override KUILayoutItem? ToUI(LocalizationLoader ll)
        {
            return ToUI(ll.Load<LocalizationMacho>());
        }

        /// <summary>
        /// Passes the value through CleanupString and returns it as a KUIPrimitive.
        /// </summary>
        private KUIPrimitive CleanPrimitive(string value)
        {
            return CleanupString(value);
        }
    }
}
