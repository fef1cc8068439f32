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

        /// <summary>
        /// Makes <paramref name="collection"/> hold exactly the items of <paramref name="items"/>.
        /// </summary>
        public static void CopyFrom<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            collection.Clear();
            collection.AddRange(items);
        }

        /// <summary>
        /// Waits for the handle; a cancelled token ends the wait with an OperationCanceledException.
        /// </summary>
        public static bool WaitOne(this System.Threading.WaitHandle handle, System.Threading.CancellationToken cancellationToken)
        {
            System.Threading.WaitHandle.WaitAny(new[] { handle, cancellationToken.WaitHandle });
            cancellationToken.ThrowIfCancellationRequested();
            return true;
        }
    }
}
