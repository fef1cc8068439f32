using System.Collections.Generic;

namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// A one-to-one map that can be searched from either side.
    /// </summary>
    public class TwoWayLookup<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> _forward = new Dictionary<TKey, TValue>();
        readonly Dictionary<TValue, TKey> _reverse = new Dictionary<TValue, TKey>();

        /// <summary>
        /// Throws ArgumentException when either the key or the value is already present.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            _forward.Add(key, value);
            try
            {
                _reverse.Add(value, key);
            }
            catch
            {
                _forward.Remove(key);
                throw;
            }
        }

        public TValue this[TKey key] => _forward[key];

        public bool ContainsKey(TKey key) => _forward.ContainsKey(key);

        public bool ContainsKey(TValue value) => _reverse.ContainsKey(value);

        /// <summary>
        /// The values, which are the keys of the reverse lookup.
        /// </summary>
        public IEnumerable<TValue> ReverseKeys() => _reverse.Keys;
    }
}
