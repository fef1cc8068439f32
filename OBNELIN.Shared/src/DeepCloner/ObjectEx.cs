using System.Collections.Generic;
using Force.DeepCloner;

namespace OBNELIN.Shared.DeepCloner
{
    /// <summary>
    /// Object copies, handed on to the DeepCloner package.
    /// </summary>
    public static class ObjectEx
    {
        /// <summary>
        /// Deep copy; <paramref name="copies"/> maps originals already copied to their copies, so
        /// shared references stay shared. Null lets the library keep its own map.
        /// </summary>
        public static T DeepCopy<T>(T source, Dictionary<object, object> copies)
        {
            if (copies == null)
                return source.DeepClone();
            if (source != null && copies.TryGetValue(source, out object copy))
                return (T)copy;
            T result = source.DeepClone();
            if (source != null)
                copies[source] = result;
            return result;
        }

        public static T ShallowCopy<T>(T source) => source.ShallowClone();
    }
}
