namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>
    /// Navigation setters that return the block as its own type.
    /// </summary>
    public static class KUILayoutItemExt
    {
        /// <summary>
        /// Without a key, a list is anchored by its name's localization key, else by its name.
        /// </summary>
        public static T WithNavKey<T>(this T item, string? key = null) where T : KUILayoutItem
        {
            var name = (item as KUIList)?.Name;
            item.NavKey = key ?? name?.LocId?.Key ?? name?.Value?.ToString();
            return item;
        }

        public static T WithNavName<T>(this T item, KUIPrimitive? name) where T : KUILayoutItem
        {
            item.NavName = name;
            return item;
        }
    }
}
