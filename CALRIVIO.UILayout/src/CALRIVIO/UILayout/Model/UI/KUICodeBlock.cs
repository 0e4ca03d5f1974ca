using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// Source text shown as code in the given language.
    /// </summary>
    [DataContract]
    public class KUICodeBlock : KUILayoutItem
    {
        [DataMember(Name = "itemsToShow", EmitDefaultValue = false)]
        public int? ItemsToShow;

        [DataMember(Name = "language", EmitDefaultValue = false)]
        public CodeLanguage? Language;

        [DataMember(Name = "content")]
        public string? Content;

        public KUICodeBlock() : base(SecType.CodeBlock) { }
    }
}
