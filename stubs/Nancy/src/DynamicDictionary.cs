// Stand-in for Nancy (not served by any registry): the dynamic dictionaries behind Request.Form,
// Request.Query and route parameters. Written from the callers; not the maker's code.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;

    public class DynamicDictionary : DynamicObject
    {
        readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get => new DynamicDictionaryValue(values.TryGetValue(name, out var v) ? v : null);
            set => values[name] = value;
        }

        public bool TryGetValue(string name, out dynamic value)
        {
            bool found = values.TryGetValue(name, out var v);
            value = found ? new DynamicDictionaryValue(v) : null;
            return found;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            values[binder.Name] = value;
            return true;
        }
    }

    public class DynamicDictionaryValue : DynamicObject
    {
        readonly object value;

        public DynamicDictionaryValue(object value) { this.value = value; }

        public bool HasValue => value != null;

        public override string ToString() => value?.ToString();

        public static implicit operator string(DynamicDictionaryValue v) => v?.value?.ToString();

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            // This stub converts only through Convert.ChangeType, so a null value with a
            // value-type target throws. Nancy's DynamicDictionaryValue also handles nullable
            // target types.
            result = binder.Type == typeof(string) ? value?.ToString() : Convert.ChangeType(value, binder.Type);
            return true;
        }
    }
}
