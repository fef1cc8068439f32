// Stand-in for MsgPack.Cli's MessagePackObject: one decoded MessagePack value (nil, boolean,
// integer, float, raw string/binary, array or map).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MsgPack
{
    public struct MessagePackObject : IEquatable<MessagePackObject>, IPackable
    {
        public static readonly MessagePackObject Nil = default(MessagePackObject);

        // null (nil), bool, long, ulong, float, double, byte[] (raw), IList or IDictionary of MessagePackObject.
        private readonly object _value;
        // For raw values: true when it came as (or stands for) a string, false for binary.
        private readonly bool _isString;

        /// <summary>
        /// This stub has only an internal constructor: none of MsgPack.Cli's public constructors or
        /// implicit conversions from numbers, strings, lists and dictionaries. Code outside this
        /// assembly therefore cannot build a value.
        /// </summary>
        internal MessagePackObject(object value, bool isString = false)
        {
            _value = value;
            _isString = isString;
        }

        internal object Value => _value;
        internal bool IsString => _isString;

        public bool IsNil => _value == null;
        public bool IsArray => _value is IList<MessagePackObject>;
        public bool IsMap => _value is IDictionary<MessagePackObject, MessagePackObject>;
        public bool IsRaw => _value is byte[];

        public bool AsBoolean() => _value is bool b ? b : throw Invalid("Boolean");
        public double AsDouble()
        {
            switch (_value)
            {
                case double d: return d;
                case float f: return f;
                case long l: return l;
                case ulong u: return u;
                default: throw Invalid("Double");
            }
        }
        public float AsSingle() => _value is float f ? f : (float)AsDouble();
        public long AsInt64()
        {
            if (_value is long l) return l;
            if (_value is ulong u && u <= long.MaxValue) return (long)u;
            throw Invalid("Int64");
        }
        public ulong AsUInt64()
        {
            if (_value is ulong u) return u;
            if (_value is long l && l >= 0) return (ulong)l;
            throw Invalid("UInt64");
        }
        public int AsInt32() => (int)InRange(int.MinValue, int.MaxValue, "Int32");
        public uint AsUInt32() => (uint)InRange(0, uint.MaxValue, "UInt32");
        public short AsInt16() => (short)InRange(short.MinValue, short.MaxValue, "Int16");
        public ushort AsUInt16() => (ushort)InRange(0, ushort.MaxValue, "UInt16");
        public byte AsByte() => (byte)InRange(0, byte.MaxValue, "Byte");
        public sbyte AsSByte() => (sbyte)InRange(sbyte.MinValue, sbyte.MaxValue, "SByte");

        public string AsString()
        {
            if (_value == null) return null;
            return _value is byte[] raw ? Encoding.UTF8.GetString(raw) : throw Invalid("String");
        }

        public byte[] AsBinary()
        {
            if (_value == null) return null;
            return _value as byte[] ?? throw Invalid("Binary");
        }

        public IList<MessagePackObject> AsList() => _value as IList<MessagePackObject> ?? throw Invalid("List");

        public IDictionary<MessagePackObject, MessagePackObject> AsDictionary() =>
            _value as IDictionary<MessagePackObject, MessagePackObject> ?? throw Invalid("Dictionary");

        private long InRange(long min, long max, string type)
        {
            long v;
            if (_value is long l) v = l;
            else if (_value is ulong u && u <= long.MaxValue) v = (long)u;
            else throw Invalid(type);
            if (v < min || v > max) throw Invalid(type);
            return v;
        }

        private InvalidOperationException Invalid(string type) =>
            new InvalidOperationException($"Do not convert {Describe()} MessagePackObject to {type}.");

        private string Describe() => _value == null ? "nil" : _value is byte[] ? (_isString ? "string" : "binary") : _value.GetType().Name;

        public void PackToMessage(Packer packer, PackingOptions options)
        {
            packer.Pack(this);
        }

        public bool Equals(MessagePackObject other)
        {
            if (_value == null || other._value == null) return _value == other._value;
            if (_value is byte[] a && other._value is byte[] b) return a.SequenceEqual(b);
            if ((_value is long || _value is ulong) && (other._value is long || other._value is ulong))
                return Convert.ToDecimal(_value) == Convert.ToDecimal(other._value);
            return _value.Equals(other._value);
        }

        public override bool Equals(object obj) => obj is MessagePackObject o && Equals(o);

        public override int GetHashCode()
        {
            switch (_value)
            {
                case null: return 0;
                case byte[] raw: return raw.Aggregate(17, (h, x) => h * 31 + x);
                case ulong u when u <= long.MaxValue: return ((long)u).GetHashCode();
                default: return _value.GetHashCode();
            }
        }

        public static bool operator ==(MessagePackObject left, MessagePackObject right) => left.Equals(right);
        public static bool operator !=(MessagePackObject left, MessagePackObject right) => !left.Equals(right);

        public override string ToString()
        {
            switch (_value)
            {
                case null: return "nil";
                case bool b: return b ? "true" : "false";
                case byte[] raw: return _isString ? Encoding.UTF8.GetString(raw) : BitConverter.ToString(raw);
                case IList<MessagePackObject> list: return "[" + string.Join(", ", list) + "]";
                case IDictionary<MessagePackObject, MessagePackObject> map:
                    return "{" + string.Join(", ", map.Select(e => e.Key + " : " + e.Value)) + "}";
                default: return Convert.ToString(_value, CultureInfo.InvariantCulture);
            }
        }
    }
}
