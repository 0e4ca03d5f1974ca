using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.UILayout
{
    /// <summary>
    /// A named set of display texts. Each public KUIPrimitive field holds the English default, and
    /// its key is "&lt;Name&gt;.&lt;FieldName&gt;".
    /// </summary>
    public abstract class LocalizationCollection
    {
        public abstract string? Name { get; }

        private readonly Dictionary<string, KUIPrimitive> Fields = new Dictionary<string, KUIPrimitive>();
        private readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Gives every text field its localization key.
        /// </summary>
        public void Prepare()
        {
            foreach (var f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(x => x.FieldType == typeof(KUIPrimitive)))
            {
                if (f.GetValue(this) is not KUIPrimitive p)
                    continue;
                p.LocId = new KUILocalization($"{Name}.{f.Name}");
                Fields[p.LocId.Key] = p;
            }
        }

        /// <summary>
        /// Stores the translations of one language, keyed like the fields.
        /// </summary>
        public void Load(string lang, Dictionary<string, string> dict) => Texts[lang] = dict;

        /// <summary>
        /// The text fields are shared by every report, so they become read-only.
        /// </summary>
        public void Lock()
        {
            foreach (var p in Fields.Values)
                p.Lock();
        }

        /// <summary>
        /// Every key with its translation in lang, or the default text where there is none.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetMap(string lang)
        {
            Texts.TryGetValue(lang, out var dict);
            return Fields.Select(x => new KeyValuePair<string, string>(x.Key, (dict != null && dict.TryGetValue(x.Key, out var t) ? t : null) ?? x.Value.AsString!));
        }
    }
}
