using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Serialization;

namespace OBNELIN.Marker.Builder
{
    /// <summary>
    /// Keeps the "$id"/"$ref" pairs of one serialization: each object gets the next number the
    /// first time it is written, and ids read back point at the objects created for them.
    /// Objects are told apart by reference, not by Equals.
    /// </summary>
    internal class JsonReferenceResolver : IReferenceResolver
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        private readonly Dictionary<object, string> _references = new Dictionary<object, string>(new ReferenceComparer());
        private int _lastId;

        public object ResolveReference(object context, string reference)
            => _objects.TryGetValue(reference, out var value) ? value : null;

        public string GetReference(object context, object value)
        {
            if (!_references.TryGetValue(value, out var reference))
            {
                reference = (++_lastId).ToString();
                AddReference(context, reference, value);
            }
            return reference;
        }

        public bool IsReferenced(object context, object value) => _references.ContainsKey(value);

        public void AddReference(object context, string reference, object value)
        {
            _objects[reference] = value;
            _references[value] = reference;
        }

        private class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
