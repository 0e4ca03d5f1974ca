/*
 * Holds a suspicion note as plain data: text, an optional level and a localization id, each left
 * out of the output when null.
 */
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    [DataContract]
    public class KUISuspicion
    {
        [DataMember(Name = "suspInfo", IsRequired = false, EmitDefaultValue = false)]
        public string? SuspInfo;
        /// <summary>
        /// The field is named SuspLocId but is written under the key "locId".
        /// </summary>
        [DataMember(Name = "locId", IsRequired = false, EmitDefaultValue = false)]
        public KUILocalization? SuspLocId;
        [DataMember(Name = "level", IsRequired = false, EmitDefaultValue = false)]
        public uint? Level;

        public KUISuspicion() { }
        public KUISuspicion(string? info, uint? level) : this(info, level, null) { }
        public KUISuspicion(string? info, uint? level, KUILocalization? loc)
        {
            SuspInfo = info;
            Level = level;
            SuspLocId = loc;
        }

        /// <summary>
        /// Prints the level, then the text, e.g. "2 text"; a null level leaves a leading space.
        /// </summary>
        public override string ToString() => $"{Level} {SuspInfo}";
    }
}
