namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// A localization key, "&lt;collection&gt;.&lt;field&gt;". KUILocConverter writes it as the bare key.
    /// </summary>
    public class KUILocalization
    {
        public string Key { get; }

        public KUILocalization(string key)
        {
            Key = key;
        }

        public override string ToString() => Key;
    }
}
