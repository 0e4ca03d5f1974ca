using System.Linq;
using System.Runtime.Serialization;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.UILayout.Model
{
    /// <summary>
    /// Base of the data a parser returns. It is written as the module's data and builds the module's
    /// layout.
    /// </summary>
    [DataContract]
    public class KRawData
    {
        public KRawData() { }

        /// <summary>
        /// Models without a view of their own give null.
        /// </summary>
        public virtual KUIVal? ToUI(LocalizationLoader ll) => null;

        /// <summary>
        /// Text read from a file may hold control characters; each is written as a \uXXXX escape so
        /// it shows as text on one line.
        /// </summary>
        protected static string? CleanupString(string? s) => s == null ? null : string.Concat(s.Select(c => char.IsControl(c) ? $"\\u{(int)c:x4}" : c.ToString()));
    }
}
