using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardalia.Common
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Removes the specified key and value from this dictionary for all keys matching the predicate
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="match">The match.</param>
        /// <returns>The number of items removed</returns>
        public static int RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Predicate<TKey> match)
        {
            // The keys are gathered first because removing from the dictionary while enumerating
            // its Keys would throw.
            List<TKey> itemsToRemove = new List<TKey>();

            foreach (TKey key in dictionary.Keys)
                if (match(key))
                    itemsToRemove.Add(key);

            // Every collected key is present, so each Remove succeeds and the count returned
            // equals the number of entries removed.
            itemsToRemove.ForEach(key => { dictionary.Remove(key); });

            return itemsToRemove.Count;
        }
    }
}
