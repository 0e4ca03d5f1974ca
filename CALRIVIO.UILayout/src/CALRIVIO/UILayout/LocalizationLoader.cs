using System;
using System.Collections.Generic;

namespace CALRIVIO.UILayout
{
    /// <summary>
    /// Hands out one prepared instance of each localization collection type, created on first use.
    /// </summary>
    public class LocalizationLoader
    {
        protected IDictionary<Type, LocalizationCollection> Cache = new Dictionary<Type, LocalizationCollection>();

        public virtual LocalizationCollection Load(Type type)
        {
            if (!Cache.TryGetValue(type, out var collection))
            {
                collection = Load((LocalizationCollection)Activator.CreateInstance(type)!);
                Cache[type] = collection;
            }
            return collection;
        }

        /// <summary>
        /// Gives a new collection its keys and locks its texts; subclasses add the translations.
        /// </summary>
        protected virtual LocalizationCollection Load(LocalizationCollection collection)
        {
            collection.Prepare();
            collection.Lock();
            return collection;
        }

        public T Load<T>() where T : LocalizationCollection => (T)Load(typeof(T));
    }
}
