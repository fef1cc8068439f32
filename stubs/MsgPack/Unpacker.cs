// Stand-in for MsgPack.Cli's Unpacker: reads MessagePack from a stream one entry at a time.
// Read() moves to the next entry; for an array or map header LastReadData holds the item count
// and the items follow as further entries.
using System;
using System.Collections.Generic;
using System.IO;
using MsgPack.Serialization;

namespace MsgPack
{
    public class Unpacker : IDisposable
    {
        private readonly Stream _stream;
        private readonly bool _ownsStream;
        private readonly byte[] _scratch = new byte[8];

        private Unpacker(Stream stream, bool ownsStream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _ownsStream = ownsStream;
        }

        public static Unpacker Create(Stream stream) => new Unpacker(stream, true);

        public static Unpacker Create(Stream stream, bool ownsStream) => new Unpacker(stream, ownsStream);

        public MessagePackObject LastReadData { get; private set; }
        public bool IsArrayHeader { get; private set; }
        public bool IsMapHeader { get; private set; }

        /// <summary>Reads the next entry; false when the stream has ended.</summary>
        public bool Read()
        {
            int code = _stream.ReadByte();
            if (code < 0) return false;
            IsArrayHeader = IsMapHeader = false;
            if (TryRawLength(code, out uint length, out bool isString))
            {
                LastReadData = new MessagePackObject(ReadBytes((int)length), isString);
                return true;
            }
            if (code <= 0x7f || code >= 0xe0) LastReadData = new MessagePackObject(code <= 0x7f ? code : (long)(sbyte)code);
            else if (code <= 0x8f) Header(false, (ulong)(code & 0x0f));
            else if (code <= 0x9f) Header(true, (ulong)(code & 0x0f));
            else switch (code)
            {
                case 0xc0: LastReadData = MessagePackObject.Nil; break;
                case 0xc2: LastReadData = new MessagePackObject(false); break;
                case 0xc3: LastReadData = new MessagePackObject(true); break;
                case 0xca: LastReadData = new MessagePackObject(BitConverter.ToSingle(BitConverter.GetBytes((int)Big(4)), 0)); break;
                case 0xcb: LastReadData = new MessagePackObject(BitConverter.Int64BitsToDouble((long)Big(8))); break;
                case 0xcc: LastReadData = new MessagePackObject((long)Big(1)); break;
                case 0xcd: LastReadData = new MessagePackObject((long)Big(2)); break;
                case 0xce: LastReadData = new MessagePackObject((long)Big(4)); break;
                case 0xcf:
                    ulong u = Big(8);
                    LastReadData = u <= long.MaxValue ? new MessagePackObject((long)u) : new MessagePackObject(u);
                    break;
                case 0xd0: LastReadData = new MessagePackObject((long)(sbyte)Big(1)); break;
                case 0xd1: LastReadData = new MessagePackObject((long)(short)Big(2)); break;
                case 0xd2: LastReadData = new MessagePackObject((long)(int)Big(4)); break;
                case 0xd3: LastReadData = new MessagePackObject((long)Big(8)); break;
                case 0xdc: Header(true, Big(2)); break;
                case 0xdd: Header(true, Big(4)); break;
                case 0xde: Header(false, Big(2)); break;
                case 0xdf: Header(false, Big(4)); break;
                // Format codes not matched above end up here and throw. These include the ext
                // family (0xc7 to 0xc9 and 0xd4 to 0xd8). MsgPack.Cli reads ext entries as
                // extended type objects instead of throwing.
                default: throw new NotSupportedException($"MessagePack format 0x{code:x2} is not supported.");
            }
            return true;
        }

        public bool ReadBoolean(out bool result) => Typed(o => o.AsBoolean(), out result);
        public bool ReadByte(out byte result) => Typed(o => o.AsByte(), out result);
        public bool ReadInt16(out short result) => Typed(o => o.AsInt16(), out result);
        public bool ReadUInt16(out ushort result) => Typed(o => o.AsUInt16(), out result);
        public bool ReadInt32(out int result) => Typed(o => o.AsInt32(), out result);
        public bool ReadUInt32(out uint result) => Typed(o => o.AsUInt32(), out result);
        public bool ReadInt64(out long result) => Typed(o => o.AsInt64(), out result);
        public bool ReadUInt64(out ulong result) => Typed(o => o.AsUInt64(), out result);
        public bool ReadDouble(out double result) => Typed(o => o.AsDouble(), out result);
        public bool ReadString(out string result) => Typed(o => o.AsString(), out result);
        public bool ReadBinary(out byte[] result) => Typed(o => o.AsBinary(), out result);

        public bool ReadArrayLength(out long result) => Typed(o => IsArrayHeader ? o.AsInt64() : throw new InvalidOperationException(), out result);

        public bool ReadMapLength(out long result) => Typed(o => IsMapHeader ? o.AsInt64() : throw new InvalidOperationException(), out result);

        /// <summary>Reads the header of a binary or string entry and leaves its bytes for ReadByteArray.</summary>
        public bool ReadByteArrayLen(out uint length)
        {
            length = 0;
            int code = _stream.ReadByte();
            if (code < 0 || !TryRawLength(code, out length, out _)) return false;
            IsArrayHeader = IsMapHeader = false;
            LastReadData = new MessagePackObject((long)length);
            return true;
        }

        /// <summary>Reads the bytes announced by ReadByteArrayLen into buffer.</summary>
        public bool ReadByteArray(byte[] buffer, uint length)
        {
            for (int done = 0, n; done < length; done += n)
            {
                n = _stream.Read(buffer, done, (int)length - done);
                if (n <= 0) return false;
            }
            return true;
        }

        /// <summary>The current entry with all the items it heads.</summary>
        internal MessagePackObject ReadTree()
        {
            if (!IsArrayHeader && !IsMapHeader) return LastReadData;
            long count = LastReadData.AsInt64();
            if (IsArrayHeader)
            {
                var list = new List<MessagePackObject>();
                for (long i = 0; i < count; i++) list.Add(Next());
                return new MessagePackObject(list);
            }
            var map = new Dictionary<MessagePackObject, MessagePackObject>();
            for (long i = 0; i < count; i++)
            {
                MessagePackObject key = Next();
                map[key] = Next();
            }
            return new MessagePackObject(map);
        }

        private MessagePackObject Next()
        {
            if (!Read()) throw new EndOfStreamException("MessagePack stream ended inside a collection.");
            return ReadTree();
        }

        private bool Typed<T>(Func<MessagePackObject, T> convert, out T result)
        {
            result = default(T);
            if (!Read()) return false;
            try
            {
                result = convert(LastReadData);
                return true;
            }
            catch (InvalidOperationException)
            {
                // A conversion that throws InvalidOperationException makes a typed reader return
                // false, the same result as the end of the stream, and the entry stays consumed.
                // MsgPack.Cli's typed readers return false only when the data has ended and throw
                // MessageTypeException for an entry of the wrong type.
                return false;
            }
        }

        private void Header(bool isArray, ulong count)
        {
            IsArrayHeader = isArray;
            IsMapHeader = !isArray;
            LastReadData = new MessagePackObject((long)count);
        }

        private bool TryRawLength(int code, out uint length, out bool isString)
        {
            isString = true;
            if (code >= 0xa0 && code <= 0xbf) length = (uint)(code & 0x1f);
            else if (code == 0xd9) length = (uint)Big(1);
            else if (code == 0xda) length = (uint)Big(2);
            else if (code == 0xdb) length = (uint)Big(4);
            else
            {
                isString = false;
                if (code == 0xc4) length = (uint)Big(1);
                else if (code == 0xc5) length = (uint)Big(2);
                else if (code == 0xc6) length = (uint)Big(4);
                else
                {
                    length = 0;
                    return false;
                }
            }
            return true;
        }

        private ulong Big(int size)
        {
            if (!ReadByteArray(_scratch, (uint)size)) throw new EndOfStreamException("MessagePack stream ended inside an entry.");
            ulong value = 0;
            for (int i = 0; i < size; i++) value = (value << 8) | _scratch[i];
            return value;
        }

        private byte[] ReadBytes(int length)
        {
            var bytes = new byte[length];
            if (!ReadByteArray(bytes, (uint)length)) throw new EndOfStreamException("MessagePack stream ended inside an entry.");
            return bytes;
        }

        public void Dispose()
        {
            if (_ownsStream) _stream.Dispose();
        }
    }

    public static class UnpackerExtensions
    {
        /// <summary>Unpacks the current entry as T through the default context.</summary>
        public static T Unpack<T>(this Unpacker unpacker) => SerializationContext.Default.GetSerializer<T>().UnpackFrom(unpacker);
    }
}
