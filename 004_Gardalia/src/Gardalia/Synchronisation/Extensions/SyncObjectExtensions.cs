/*
 * Filters an array of sync objects down to those that implement IDataTransferObject and keeps
 * their order; an empty array yields a new empty list.
 */
using System.Collections.Generic;

using Gardalia.Objects.Sync;

namespace Gardalia.Synchronisation.Extensions
{
    public static class SyncObjectExtensions
    {
        public static List<IDataTransferObject> ToDataTransferObjectList(this SyncObject[] objects)
        {
            if (objects.Length == 0)
                return new List<IDataTransferObject>();

            var list = new List<IDataTransferObject>(objects.Length);

            foreach (SyncObject current in objects)
            {
                // Null entries and objects that are not transfer objects are skipped.
                var o = current as IDataTransferObject;

                if (o != null)
                    list.Add(o);
            }

            list.TrimExcess();

            return list;
        }
    }
}
