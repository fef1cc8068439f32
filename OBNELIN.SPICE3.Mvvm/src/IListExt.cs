#nullable enable

using System.Collections.Generic;
using System.Linq;

public static class IListExt
{
    #region methods

    /// <summary>
    /// Replace the IList with an IEnumerable.
    /// It does not directly clear and add to IList, take the difference(replace, add, and remove), to prevents a lot UI drawing.
    /// e.g. 
    /// before: A, B, C, D, E, F (target.Count = 6)
    /// after : A, B, D, E, F, G
    ///  
    ///  * <remove> C, <replace> D, E, F, ,<add> G
    ///  
    /// </summary>
    /// <param name="list"></param>
    /// <param name="items"></param>
    /// <param name="targetOffset"></param>
    public static void Replace<T>(this IList<T> list, IEnumerable<T> items, int targetOffset = 0) where T : class
        => list.Replace(items, null, null, targetOffset);

    public static void Replace<T>(this IList<T> list, IEnumerable<T> items, out List<T> removed, int targetOffset = 0) where T : class
        => list.Replace(items, removed = new(), null, targetOffset);

    public static void Replace<T>(this IList<T> list, IEnumerable<T> source, out List<T> removed, out List<T> added, int targetOffset = 0) where T : class
        => list.Replace(source, removed = new(), added = new(), targetOffset);

    private static void Replace<T>(this IList<T> list, IEnumerable<T> source, List<T>? removed, List<T>? added, int listOffset) where T : class
    {
        // Copies the source once, unless it is already an IReadOnlyList, so it can be indexed and
        // enumerated more than once.
        var sources = source as IReadOnlyList<T> ?? source.ToList();
        var sourceHashset = new HashSet<T>(sources);

        // Snapshot of the list before any slot is overwritten. An item from the source counts as
        // added only if it was not anywhere in this snapshot.
        var removeHashset = new HashSet<T>(list);

        // Index one past the last slot the source fills; slots from here to the end are removed.
        // E.g. a list of 6 items, 2 source items and offset 0 give frame 2, so indices 5 down to 2
        // are removed.
        var frame = sources.Count + listOffset;
        var sourceIndex = listOffset;
        foreach (var item in sources)
        {
            // replace
            if (sourceIndex < list.Count)
            {
                var origin = list[sourceIndex];

                // replace removeItem to removed (original was replaced by modify)
                if (!sourceHashset.Contains(origin))
                    removed?.Add(origin);

                // check added item that source item is not contains list
                if (!removeHashset.Contains(item))
                    added?.Add(item);

                // Writes only when the item differs, so equal slots raise no replace notification.
                if (item is null ? origin is not null : !item.Equals(origin))
                    list[sourceIndex] = item;
            }

            // append
            else
            {
                added?.Add(item);
                list.Add(item);
            }

            sourceIndex++; // increase sourceIndex
        }

        // remove
        sourceIndex = list.Count;
        // Removes from the tail backwards so lower indices stay valid while removing.
        while (sourceIndex > frame)
        {
            sourceIndex--;
            // original is dead to removed
            if (!sourceHashset.Contains(list[sourceIndex]))
                removed?.Add(list[sourceIndex]);

            list.RemoveAt(sourceIndex);
        }
    }

    #endregion
}
