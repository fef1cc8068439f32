/*
 * A serializable generic struct that pairs a name with a value and prints as "name: value"; a
 * default instance holds default values for both.
 */
using System;

namespace OBNELIN.ProcessingLib.Importer.Utils
{
    [Serializable]
    public struct NameValuePair<TName, TValue>
    {
        public TName Name { get; set; }
        public TValue Value { get; set; }

        public NameValuePair(TName name, TValue value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", Name, Value);
        }
    }
}
