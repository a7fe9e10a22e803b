/*
 * Copies a non-generic ICollection into a List<T> presized to the collection's Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardalia.Common
{
    public static class CollectionExtensions
    {
        public static List<T> ToList<T>(this System.Collections.ICollection collection)
        {
            List<T> result = new List<T>(collection.Count);

            // foreach casts each element to T, so an element of another type throws
            // InvalidCastException.
            foreach (T item in collection)
                    result.Add(item);

            return result;
        }
    }
}
