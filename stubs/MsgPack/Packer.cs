// Stand-in for MsgPack.Cli's Packer: writes MessagePack straight to a stream, with no buffering,
// so callers may look at the stream's Position between calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MsgPack.Serialization;

namespace MsgPack
{
    /// <summary>
    /// This stub offers only the Classic flag. MsgPack.Cli also has finer flags such as
    /// PackBinaryAsRaw, which its Classic combines.
    /// </summary>
    [Flags]
    public enum PackerCompatibilityOptions
    {
        None = 0,
        /// <summary>The old MessagePack spec: binary goes as raw (str) and str8 is not used.</summary>
        Classic = 1,
    }

    public sealed class PackingOptions
    {
    }

    public interface IPackable
    {
        void PackToMessage(Packer packer, PackingOptions options);
    }

    public interface IUnpackable
    {
        void UnpackFromMessage(Unpacker unpacker);
    }

    public class Packer : IDisposable
    {
        private readonly Stream _stream;
        private readonly bool _ownsStream;
        private readonly bool _classic;
        private readonly byte[] _scratch = new byte[9];

        private Packer(Stream stream, PackerCompatibilityOptions options, bool ownsStream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _classic = (options & PackerCompatibilityOptions.Classic) != 0;
            _ownsStream = ownsStream;
        }

        public static Packer Create(Stream stream) => Create(stream, PackerCompatibilityOptions.None);

        public static Packer Create(Stream stream, PackerCompatibilityOptions compatibilityOptions) =>
            new Packer(stream, compatibilityOptions, true);

        public Packer PackNull() => Head(0xc0);

        public Packer Pack(bool value) => Head(value ? (byte)0xc3 : (byte)0xc2);
        public Packer Pack(byte value) => PackUnsigned(value);
        public Packer Pack(sbyte value) => PackSigned(value);
        public Packer Pack(short value) => PackSigned(value);
        public Packer Pack(ushort value) => PackUnsigned(value);
        public Packer Pack(int value) => PackSigned(value);
        public Packer Pack(uint value) => PackUnsigned(value);
        public Packer Pack(long value) => PackSigned(value);
        public Packer Pack(ulong value) => PackUnsigned(value);

        public Packer Pack(float value)
        {
            byte[] b = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            Head(0xca);
            _stream.Write(b, 0, 4);
            return this;
        }

        public Packer Pack(double value) => Fixed(0xcb, (ulong)BitConverter.DoubleToInt64Bits(value), 8);

        public Packer Pack(string value) => PackString(value);

        public Packer Pack(byte[] value) => PackBinary(value);

        public Packer Pack(MessagePackObject value)
        {
            switch (value.Value)
            {
                case null: return PackNull();
                case bool b: return Pack(b);
                case long l: return Pack(l);
                case ulong u: return Pack(u);
                case float f: return Pack(f);
                case double d: return Pack(d);
                case byte[] raw: return value.IsString ? PackRaw(raw, 0, raw.Length, true) : PackBinary(raw);
                case IList<MessagePackObject> list:
                    PackArrayHeader(list.Count);
                    foreach (MessagePackObject item in list) Pack(item);
                    return this;
                default:
                    var map = (IDictionary<MessagePackObject, MessagePackObject>)value.Value;
                    PackMapHeader(map.Count);
                    foreach (var entry in map)
                    {
                        Pack(entry.Key);
                        Pack(entry.Value);
                    }
                    return this;
            }
        }

        public Packer PackString(string value)
        {
            if (value == null) return PackNull();
            byte[] utf8 = Encoding.UTF8.GetBytes(value);
            return PackRaw(utf8, 0, utf8.Length, true);
        }

        public Packer PackBinary(byte[] value) => value == null ? PackNull() : PackBinary(value, 0, value.Length);

        public Packer PackBinary(byte[] value, int offset, int count) => PackRaw(value, offset, count, false);

        public Packer PackArrayHeader(int count) =>
            count < 16 ? Head((byte)(0x90 | count)) : count <= ushort.MaxValue ? Fixed(0xdc, (ulong)count, 2) : Fixed(0xdd, (ulong)count, 4);

        public Packer PackMapHeader(int count) =>
            count < 16 ? Head((byte)(0x80 | count)) : count <= ushort.MaxValue ? Fixed(0xde, (ulong)count, 2) : Fixed(0xdf, (ulong)count, 4);

        public Packer PackArray<T>(IEnumerable<T> collection, SerializationContext context)
        {
            if (collection == null) return PackNull();
            var items = new List<T>(collection);
            PackArrayHeader(items.Count);
            MessagePackSerializer<T> serializer = context.GetSerializer<T>();
            foreach (T item in items) serializer.PackTo(this, item);
            return this;
        }

        public Packer PackDictionary<TKey, TValue>(IDictionary<TKey, TValue> dictionary) =>
            PackDictionary(dictionary, SerializationContext.Default);

        public Packer PackDictionary<TKey, TValue>(IDictionary<TKey, TValue> dictionary, SerializationContext context)
        {
            if (dictionary == null) return PackNull();
            PackMapHeader(dictionary.Count);
            MessagePackSerializer<TKey> keys = context.GetSerializer<TKey>();
            MessagePackSerializer<TValue> values = context.GetSerializer<TValue>();
            foreach (KeyValuePair<TKey, TValue> entry in dictionary)
            {
                keys.PackTo(this, entry.Key);
                values.PackTo(this, entry.Value);
            }
            return this;
        }

        private Packer PackRaw(byte[] value, int offset, int count, bool isString)
        {
            if (isString || _classic)
            {
                if (count < 32) Head((byte)(0xa0 | count));
                else if (count <= byte.MaxValue && !_classic) Fixed(0xd9, (ulong)count, 1);
                else if (count <= ushort.MaxValue) Fixed(0xda, (ulong)count, 2);
                else Fixed(0xdb, (ulong)count, 4);
            }
            else
            {
                if (count <= byte.MaxValue) Fixed(0xc4, (ulong)count, 1);
                else if (count <= ushort.MaxValue) Fixed(0xc5, (ulong)count, 2);
                else Fixed(0xc6, (ulong)count, 4);
            }
            if (count > 0) _stream.Write(value, offset, count);
            return this;
        }

        private Packer PackSigned(long value)
        {
            if (value >= 0) return PackUnsigned((ulong)value);
            if (value >= -32) return Head((byte)value);
            if (value >= sbyte.MinValue) return Fixed(0xd0, (ulong)value, 1);
            if (value >= short.MinValue) return Fixed(0xd1, (ulong)value, 2);
            if (value >= int.MinValue) return Fixed(0xd2, (ulong)value, 4);
            return Fixed(0xd3, (ulong)value, 8);
        }

        private Packer PackUnsigned(ulong value)
        {
            if (value < 128) return Head((byte)value);
            if (value <= byte.MaxValue) return Fixed(0xcc, value, 1);
            if (value <= ushort.MaxValue) return Fixed(0xcd, value, 2);
            if (value <= uint.MaxValue) return Fixed(0xce, value, 4);
            return Fixed(0xcf, value, 8);
        }

        private Packer Head(byte code)
        {
            _stream.WriteByte(code);
            return this;
        }

        /// <summary>Writes the format code and the low <paramref name="size"/> bytes of value, big-endian.</summary>
        private Packer Fixed(byte code, ulong value, int size)
        {
            _scratch[0] = code;
            for (int i = size; i > 0; i--, value >>= 8)
                _scratch[i] = (byte)value;
            _stream.Write(_scratch, 0, size + 1);
            return this;
        }

        public void Dispose()
        {
            if (_ownsStream) _stream.Dispose();
            else if (_stream.CanWrite) _stream.Flush();
        }
    }

    public static class PackerExtensions
    {
        public static Packer Pack<T>(this Packer packer, T value) => Pack(packer, value, SerializationContext.Default);

        public static Packer Pack<T>(this Packer packer, T value, SerializationContext context)
        {
            context.GetSerializer<T>().PackTo(packer, value);
            return packer;
        }
    }
}
