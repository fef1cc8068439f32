using System.Collections.Generic;

namespace OBNELIN.Shared
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds every item of <paramref name="items"/>; for a dictionary a key already present throws.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}
