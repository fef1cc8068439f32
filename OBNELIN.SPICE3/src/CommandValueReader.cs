/*
 * Decodes typed values packed one after another in a RawCommand payload, starting at byte offset
 * 4. Each value begins with a CommandValueType tag byte. Scalars and points follow the tag
 * directly. Arrays add a 3-byte big-endian element count, then the elements in the machine byte
 * order used by BitConverter. CommandValueReader is a forward cursor: each typed getter or setter
 * checks the tag, reads or writes, then advances _position by the value's full size, so calls must
 * follow the order in which values sit in the payload. AsArray returns an ArrayValue that shares
 * the same RawCommand and gives indexed or bulk access to one array, while GetBytes and
 * GetDimensions derive sizes from the tag bits for skipping and bounds checks.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// View onto one array value inside a command payload. It keeps the command and the offset of
    /// the array's tag byte and decodes elements on demand from the shared buffer; the As...Array
    /// properties instead copy every element into a new array on each call.
    /// </summary>
    public class ArrayValue : IDisposable
    {
        /// <summary>
        /// Set to null by Dispose; any accessor used afterwards throws NullReferenceException.
        /// </summary>
        private RawCommand _command;
        /// <summary>
        /// Offset of the array's tag byte; the count occupies the next three bytes, so element data
        /// always starts at _position + 4, which every accessor adds.
        /// </summary>
        private readonly int _position;

        /// <summary>
        /// Number of elements, not bytes; fixed once the constructor has validated it.
        /// </summary>
        public int Count { get; }

        /// <summary>
        /// Validates the header and the whole element block against the payload before Count is
        /// set, so a constructed ArrayValue describes data that lies inside the checked limit.
        /// </summary>
        internal ArrayValue(RawCommand command, int position)
        {
            _command = command;
            _position = position;

            // Checks use the smaller of the declared ByteCount and the real buffer length, so the
            // array must fit both.
            long limit = Math.Min(_command.ByteCount, _command.Payload.Length);
            // The four header bytes (tag plus count) must fit; long arithmetic keeps a position
            // near int.MaxValue from wrapping to a negative sum.
            if (_position < 0 || (long)_position + 4 > limit)
                throw new ArgumentException("Array value header exceeds the command payload");

            // 24-bit big-endian count in bytes 1 to 3, ranging from 0 to 16,777,215; e.g. bytes 00
            // 01 02 give 258.
            var count = (_command.Payload[_position + 1] << 16) | (_command.Payload[_position + 2] << 8) |
                       (_command.Payload[_position + 3]);

            var type = (CommandValueType)_command.Payload[_position];
            // Bytes per scalar times dimensions times count, computed in long so large counts
            // cannot overflow; e.g. Point2DArr (8 bytes, 2 dimensions) with count 3 needs 48 bytes
            // after the header.
            long dataSize = (long)CommandValueReader.GetBytes(type) * CommandValueReader.GetDimensions(type) * count;
            if ((long)_position + 4 + dataSize > limit)
                throw new ArgumentException($"Array value of {count} elements exceeds the command payload");

            Count = count;
        }

        /// <summary>
        /// The tag is not checked here, so callers must choose the accessor that matches the array
        /// type; the offset is _position + 4 + index.
        /// </summary>
        public byte AsByte(int index)
        {
            return _command.Payload[_position + 4 + index];
        }

        public UInt16 AsUInt16(int index)
        {
            // Two bytes per element, decoded in machine byte order, unlike the big-endian count in
            // the header.
            return BitConverter.ToUInt16(_command.Payload, _position + 4 + (index * 2));
        }

        public Double AsDouble(int index)
        {
            return BitConverter.ToDouble(_command.Payload, _position + 4 + (index * 8));
        }

        /// <summary>
        /// Each read allocates a fresh array, so callers may keep or change the result without
        /// touching the payload.
        /// </summary>
        public Byte[] AsByteArray
        {
            get
            {
                var byteArr = new byte[Count];
                Buffer.BlockCopy(_command.Payload, _position + 4, byteArr, 0, Count);
                return byteArr;
            }
        }

        public UInt16[] AsUInt16Array
        {
            get
            {
                var uIntArr = new UInt16[Count];
                // BlockCopy lengths are in bytes, hence Count * 2; the raw bytes land in the
                // UInt16 elements unchanged.
                Buffer.BlockCopy(_command.Payload, _position + 4, uIntArr, 0, Count * 2);
                return uIntArr;
            }
        }

        public Double[] AsDoubleArray
        {
            get
            {
                var doubleArr = new double[Count];
                // Count * 8 raw bytes fill the doubles in machine byte order.
                Buffer.BlockCopy(_command.Payload, _position + 4, doubleArr, 0, Count * 8);
                return doubleArr;
            }
        }

        /// <summary>
        /// Decodes coordinates one at a time, moving pos forward by one element stride, here 8
        /// bytes for two Int32 values.
        /// </summary>
        public Point2DInt[] AsPoint2DIntArray
        {
            get
            {
                var pointArr = new Point2DInt[Count];

                var pos = _position + 4;
                for (var i = 0; i < Count; i++)
                {
                    var temp = new Point2DInt(BitConverter.ToInt32(_command.Payload, pos),
                        BitConverter.ToInt32(_command.Payload, pos + 4));

                    pos += 8;

                    pointArr[i] = temp;
                }

                return pointArr;
            }
        }

        public Point3DInt[] AsPoint3DIntArray
        {
            get
            {
                var pointArr = new Point3DInt[Count];

                var pos = _position + 4;
                for (var i = 0; i < Count; i++)
                {
                    var temp = new Point3DInt(BitConverter.ToInt32(_command.Payload, pos),
                        BitConverter.ToInt32(_command.Payload, pos + 4),
                        BitConverter.ToInt32(_command.Payload, pos + 8));

                    // Stride of 12 bytes: three Int32 coordinates.
                    pos += 12;

                    pointArr[i] = temp;
                }

                return pointArr;
            }
        }

        public Point2D[] AsPoint2DArray
        {
            get
            {
                var pointArr = new Point2D[Count];

                var pos = _position + 4;
                for (var i = 0; i < Count; i++)
                {
                    var temp = new Point2D(BitConverter.ToDouble(_command.Payload, pos), BitConverter.ToDouble(_command.Payload, pos + 8));

                    // Stride of 16 bytes: two doubles.
                    pos += 16;

                    pointArr[i] = temp;
                }

                return pointArr;
            }
        }

        public Point3D[] AsPoint3DArray
        {
            get
            {
                var pointArr = new Point3D[Count];

                var pos = _position + 4;
                for (var i = 0; i < Count; i++)
                {
                    var temp = new Point3D(BitConverter.ToDouble(_command.Payload, pos),
                        BitConverter.ToDouble(_command.Payload, pos + 8),
                        BitConverter.ToDouble(_command.Payload, pos + 16));

                    // Stride of 24 bytes: three doubles.
                    pos += 24;

                    pointArr[i] = temp;
                }

                return pointArr;
            }
        }

        public Point2DInt AsPoint2DInt(int index)
        {
            // Offset is header plus index times dimensions times 4; e.g. index 2 starts at
            // _position + 4 + 16.
            var pos = _position + 4 + (2 * index * 4);
            return new Point2DInt(BitConverter.ToInt32(_command.Payload, pos), BitConverter.ToInt32(_command.Payload, pos + 4));
        }

        public Point3DInt AsPoint3DInt(int index)
        {
            var pos = _position + 4 + (3 * index * 4);
            return new Point3DInt(BitConverter.ToInt32(_command.Payload, pos), BitConverter.ToInt32(_command.Payload, pos + 4), BitConverter.ToInt32(_command.Payload, pos + 8));
        }

        public Point2D AsPoint2D(int index)
        {
            // Offset is header plus index times 16; e.g. index 1 starts at _position + 4 + 16.
            var pos = _position + 4 + (2 * index * 8);
            return new Point2D(BitConverter.ToDouble(_command.Payload, pos), BitConverter.ToDouble(_command.Payload, pos + 8));
        }

        public Point3D AsPoint3D(int index)
        {
            var pos = _position + 4 + (3 * index * 8);
            return new Point3D(BitConverter.ToDouble(_command.Payload, pos), BitConverter.ToDouble(_command.Payload, pos + 8), BitConverter.ToDouble(_command.Payload, pos + 16));
        }

        /// <summary>
        /// Reads the 2D double point at index with the AsPoint2D layout and adds the supplied z to
        /// form a 3D point.
        /// </summary>
        public Point3D AsPoint2DCast3D(int index, double z)
        {
            var pos = _position + 4 + (2 * index * 8);
            return new Point3D(BitConverter.ToDouble(_command.Payload, pos), BitConverter.ToDouble(_command.Payload, pos + 8), z);
        }

        /// <summary>
        /// Joins elements with single spaces and wraps points as "( ... )". An empty array yields
        /// an empty string without looking at the type, while a non-empty array of a type outside
        /// these seven cases throws NotSupportedException.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            var type = (CommandValueType)_command.Payload[_position];
            if (Count > 0)
            {
                switch (type)
                {
                    case CommandValueType.ByteArr:
                        // BitConverter.ToString joins hex pairs with '-', e.g. "0A-FF", which
                        // becomes "0A FF".
                        sb.Append(BitConverter.ToString(_command.Payload, _position + 4, Count).Replace("-", " "));
                        break;
                    case CommandValueType.DoubleArr:
                        for (var i = 0; i < Count; i++)
                        {
                            // The invariant culture keeps '.' as the decimal separator whatever
                            // the current locale.
                            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0} ", AsDouble(i));
                        }

                        // Removes the trailing space left after the last element; Count > 0
                        // guarantees that at least one element was appended.
                        sb.Length -= 1;
                        break;
                    case CommandValueType.UInt16Arr:
                        for (var i = 0; i < Count; i++)
                        {
                            // Integer values are formatted with the current culture, not the
                            // invariant one.
                            sb.AppendFormat("{0} ", AsUInt16(i));
                        }

                        sb.Length -= 1;
                        break;
                    case CommandValueType.Point2DIntArr:
                        for (var i = 0; i < Count; i++)
                        {
                            sb.AppendFormat("( {0} ) ", AsPoint2DInt(i));
                        }

                        sb.Length -= 1;
                        break;
                    case CommandValueType.Point3DIntArr:
                        for (var i = 0; i < Count; i++)
                        {
                            sb.AppendFormat("( {0} ) ", AsPoint3DInt(i));
                        }

                        sb.Length -= 1;
                        break;
                    case CommandValueType.Point2DArr:
                        for (var i = 0; i < Count; i++)
                        {
                            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "( {0} ) ", AsPoint2D(i));
                        }

                        sb.Length -= 1;
                        break;
                    case CommandValueType.Point3DArr:
                        for (var i = 0; i < Count; i++)
                        {
                            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "( {0} ) ", AsPoint3D(i));
                        }

                        sb.Length -= 1;
                        break;
                    default:
                        throw new NotSupportedException($"Printing array value from type {type} is not supported");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only drops the reference to the command; the payload itself stays with its owner and may
        /// still be held by a reader.
        /// </summary>
        public void Dispose()
        {
            _command = null;
        }
    }


    /// <summary>
    /// Forward-only cursor over the values of one RawCommand. SetCommand points it at another
    /// command, Reset rewinds it, and Clear detaches it.
    /// </summary>
    public class CommandValueReader : IClearable, IDisposable
    {
        private RawCommand _command;
        /// <summary>
        /// Offset of the next value's tag byte: 4 means the first value, and -1 means no command is
        /// attached.
        /// </summary>
        private int _position;

        public bool HasNext
        {
            // Compares the cursor with ByteCount, not Payload.Length, so bytes past the declared
            // count are ignored; throws NullReferenceException while no command is attached.
            get { return _command.ByteCount > _position; }
        }

        public CommandValueType Type
        {
            get
            {
                // Unlike PeekType, this does not check HasNext, so it is meant to be used only
                // while HasNext is true.
                return (CommandValueType)_command.Payload[_position];
            }
        }

        public Byte AsByte
        {
            // Each scalar getter follows the same steps: verify the exact tag, decode from the
            // byte after it, then advance by 1 plus the value size, here 1 + 1 = 2.
            get
            {
                verifyType(CommandValueType.Byte);
                var value = _command.Payload[_position + 1];
                _position += 2;
                return value;
            }
        }

        public Boolean AsBool
        {
            get
            {
                verifyType(CommandValueType.Bool);
                // BitConverter.ToBoolean treats any nonzero byte as true.
                var value = BitConverter.ToBoolean(_command.Payload, _position + 1);
                _position += 2;
                return value;
            }
        }

        public Int16 AsInt16
        {
            get
            {
                verifyType(CommandValueType.Int16);
                var value = BitConverter.ToInt16(_command.Payload, _position + 1);
                _position += 3;
                return value;
            }
        }

        public UInt16 AsUInt16
        {
            get
            {
                verifyType(CommandValueType.UInt16);
                var value = BitConverter.ToUInt16(_command.Payload, _position + 1);
                _position += 3;
                return value;
            }
        }

        public Int32 AsInt32
        {
            get
            {
                verifyType(CommandValueType.Int32);
                var value = BitConverter.ToInt32(_command.Payload, _position + 1);
                // 1 tag byte plus 4 data bytes.
                _position += 5;
                return value;
            }
            // Overwrites the four data bytes in place once the tag matches, then advances like the
            // getter, so reads and writes of consecutive values can be interleaved in payload
            // order.
            set
            {
                verifyType(CommandValueType.Int32);

                byte[] bytes = BitConverter.GetBytes(value);

                Buffer.BlockCopy(bytes, 0, _command.Payload, _position + 1, bytes.Length);

                _position += 5;
            }
        }

        public UInt32 AsUInt32
        {
            get
            {
                verifyType(CommandValueType.UInt32);
                var value = BitConverter.ToUInt32(_command.Payload, _position + 1);
                _position += 5;
                return value;
            }
        }

        public Int64 AsInt64
        {
            get
            {
                verifyType(CommandValueType.Int64);
                var value = BitConverter.ToInt64(_command.Payload, _position + 1);
                // 1 tag byte plus 8 data bytes, the same advance as Double.
                _position += 9;
                return value;
            }
        }

        public UInt64 AsUInt64
        {
            get
            {
                verifyType(CommandValueType.UInt64);
                var value = BitConverter.ToUInt64(_command.Payload, _position + 1);
                _position += 9;
                return value;
            }
        }

        public Double AsDouble
        {
            get
            {
                verifyType(CommandValueType.Double);
                var value = BitConverter.ToDouble(_command.Payload, _position + 1);
                _position += 9;
                return value;
            }
            // Same in-place overwrite as the AsInt32 setter, covering eight bytes.
            set
            {
                verifyType(CommandValueType.Double);

                byte[] bytes = BitConverter.GetBytes(value);

                Buffer.BlockCopy(bytes, 0, _command.Payload, _position + 1, bytes.Length);

                _position += 9;
            }
        }

        public Point2D AsPoint2D
        {
            get
            {
                verifyType(CommandValueType.Point2D);
                var point = new Point2D(
                    BitConverter.ToDouble(_command.Payload, _position + 1),
                    BitConverter.ToDouble(_command.Payload, _position + 1 + 8));
                // 1 tag byte plus 2 × 8 bytes.
                _position += 17;
                return point;
            }
        }

        /// <summary>
        /// Consumes a value tagged Point2D (17 bytes) and returns it as a Point3D with the supplied
        /// z; a Point3D tag fails verifyType.
        /// </summary>
        public Point3D AsPoint2DCast3D(double z)
        {
            verifyType(CommandValueType.Point2D);
            var point = new Point3D(
                BitConverter.ToDouble(_command.Payload, _position + 1),
                BitConverter.ToDouble(_command.Payload, _position + 1 + 8),
                z);
            _position += 17;
            return point;
        }

        public Point3D AsPoint3D
        {
            get
            {
                verifyType(CommandValueType.Point3D);
                var point = new Point3D(
                    BitConverter.ToDouble(_command.Payload, _position + 1),
                    BitConverter.ToDouble(_command.Payload, _position + 1 + 8),
                    BitConverter.ToDouble(_command.Payload, _position + 1 + 16));
                // 1 tag byte plus 3 × 8 bytes.
                _position += 25;
                return point;
            }
        }

        public Point4D AsPoint4D
        {
            get
            {
                verifyType(CommandValueType.Point4D);
                var point = new Point4D(
                    BitConverter.ToDouble(_command.Payload, _position + 1),
                    BitConverter.ToDouble(_command.Payload, _position + 1 + 8),
                    BitConverter.ToDouble(_command.Payload, _position + 1 + 16),
                    BitConverter.ToDouble(_command.Payload, _position + 1 + 24));
                // 1 tag byte plus 4 × 8 bytes.
                _position += 33;
                return point;
            }
        }

        public Point2DInt AsPoint2DInt
        {
            get
            {
                verifyType(CommandValueType.Point2DInt);
                var point = new Point2DInt(
                    BitConverter.ToInt32(_command.Payload, _position + 1),
                    BitConverter.ToInt32(_command.Payload, _position + 1 + 4));
                // 1 tag byte plus 2 × 4 bytes; the 3D and 4D integer points advance 13 and 17.
                _position += 9;
                return point;
            }
        }

        public Point3DInt AsPoint3DInt
        {
            get
            {
                verifyType(CommandValueType.Point3DInt);
                var point = new Point3DInt(
                    BitConverter.ToInt32(_command.Payload, _position + 1),
                    BitConverter.ToInt32(_command.Payload, _position + 1 + 4),
                    BitConverter.ToInt32(_command.Payload, _position + 1 + 8));
                _position += 13;
                return point;
            }
        }

        public Point4DInt AsPoint4DInt
        {
            get
            {
                verifyType(CommandValueType.Point4DInt);
                var point = new Point4DInt(
                    BitConverter.ToInt32(_command.Payload, _position + 1),
                    BitConverter.ToInt32(_command.Payload, _position + 1 + 4),
                    BitConverter.ToInt32(_command.Payload, _position + 1 + 8),
                    BitConverter.ToInt32(_command.Payload, _position + 1 + 12));
                _position += 17;
                return point;
            }
        }


        public ArrayValue AsArray
        {
            get
            {
                // Checks only the Array flag bit, so any array type passes here; the ArrayValue
                // constructor then validates the count against the payload before the cursor
                // moves.
                verifyFlag(CommandValueFlags.Array);
                var arr = new ArrayValue(_command, _position);
                var type = (CommandValueType)_command.Payload[_position];

                int byteSize = GetBytes(type) * GetDimensions(type);
                // Skips the tag, the 3-byte count and all element bytes; e.g. DoubleArr with 3
                // elements advances 8 × 1 × 3 + 4 = 28 bytes.
                _position += byteSize * arr.Count + 4;
                return arr;
            }
        }

        /// <summary>
        /// Returns Invalid (0xFF) instead of throwing when no value remains, and never advances the
        /// cursor.
        /// </summary>
        public CommandValueType PeekType
        {
            get
            {
                if (!HasNext)
                {
                    return CommandValueType.Invalid;
                }

                return (CommandValueType) _command.Payload[_position];
            }
        }

        /// <summary>
        /// Tests only bit 0x10 of the next tag; returns false once the data is exhausted.
        /// </summary>
        public Boolean IsArray
        {
            get
            {
                if (!HasNext)
                {
                    return false;
                }

                return (_command.Payload[_position] & (byte)CommandValueFlags.Array) != 0;
            }
        }

        /// <summary>
        /// Leaves the reader detached; SetCommand is needed before any read, because HasNext would
        /// dereference the null command.
        /// </summary>
        public CommandValueReader()
        {
            _command = null;
            _position = -1;
        }

        public CommandValueReader(RawCommand command)
        {
            _command = command;
            // Values start at offset 4; the first four payload bytes are never read as values.
            _position = 4;
        }

        public void SetCommand(RawCommand command)
        {
            _command = command;
            _position = 4;
        }

        /// <summary>
        /// Rewinds to the first value of the same command for another pass.
        /// </summary>
        public void Reset()
        {
            _position = 4;
        }

        /// <summary>
        /// Requires an exact byte match, so alias names in CommandValueType that share a value also
        /// pass. An exhausted reader raises ArgumentException, and a mismatched tag raises
        /// InvalidCastException.
        /// </summary>
        private void verifyType(CommandValueType type)
        {
            if (!HasNext)
                throw new ArgumentException("No value available");

            if (_command.Payload[_position] != (byte)type)
                throw new InvalidCastException($"Command value is from type {(CommandValueType)_command.Payload[_position]}, reading as {type} is not possible.");
        }

        /// <summary>
        /// Passes when any bit of flag is set in the tag; for a single-bit flag such as Array, that
        /// means the flag is present.
        /// </summary>
        private void verifyFlag(CommandValueFlags flag)
        {
            if (!HasNext)
                throw new ArgumentException("No value available");

            if((_command.Payload[_position] & (byte)flag) == 0)
                throw new InvalidCastException($"Command value is from type {(CommandValueType)_command.Payload[_position]}, reading as {flag} is not possible.");
        }

        /// <summary>
        /// Moves past one value of any type and returns true, or returns false without moving when
        /// none remain, so while (reader.SkipNext()) visits every value.
        /// </summary>
        public Boolean SkipNext()
        {
            if (!HasNext)
            {
                return false;
            }

            var type = (CommandValueType)_command.Payload[_position];
            if (IsArray)
            {
                // Reading AsArray moves the cursor and validates the declared count, throwing
                // ArgumentException for an array that overruns the payload.
                var _ = AsArray;
            }
            else
            {
                // Size of a scalar or point: e.g. Point3D is 8 × 3 + 1 = 25 and Bool is 1 × 1 + 1
                // = 2, matching the advances of the getters.
                _position += GetBytes(type) * GetDimensions(type) + 1;
            }
            
            return true;
        }

        public static Boolean IsFloatingPoint(CommandValueType type)
        {
            // Requires both ValueType (0x20) and FloatingPoint (0x08): true for Float, Double,
            // their arrays and the double points, false for the integer points.
            return (type & (CommandValueType)(0b0010_1000)) == (CommandValueType)(0b0010_1000);
        }

        public static Boolean IsArrayType(CommandValueType type)
        {
            // True for any tag with bit 0x10, which every ...Arr member sets.
            return (type & (CommandValueType) (byte) CommandValueFlags.Array) != 0;
        }

        public static bool IsValueType(CommandValueType type)
        {
            return (type & (CommandValueType)(0b0010_0000)) != 0;
        }

        public static bool IsUnsigned(CommandValueType type)
        {
            // Masking with Byte (0x24) tests ValueType and Unsigned together; e.g. UInt16 0x25
            // passes, while SByte 0x20 and Float 0x2A fail.
            return (type & CommandValueType.Byte) == CommandValueType.Byte;
        }

        public static bool IsPoint(CommandValueType type)
        {
            // A point is a value type whose dimension field in the top two bits is nonzero.
            return (type & (CommandValueType)(0b0010_0000)) != 0 && (type & (CommandValueType)(0b1100_0000)) != 0;
        }

        public static int GetDimensions(CommandValueType type)
        {
            // Tags without ValueType count as one dimension; otherwise bits 6 and 7 hold
            // dimensions minus one, e.g. Point3D 0b10101011 >> 6 = 2, giving 3.
            if ((type & (CommandValueType)(0b0010_0000)) == 0)
            {
                return 1;
            }

            var dims = (Byte)type >> 6;
            return dims + 1;
        }

        public static int GetBytes(CommandValueType type)
        {
            // Without ValueType, the low two bits are the byte count itself, e.g. Bool 0x01 gives
            // 1; with it, they are a power-of-two exponent: Double gives 1 << 3 = 8, Int16 gives
            // 2, Byte gives 1.
            if ((type & (CommandValueType)(0b0010_0000)) == 0)
            {
                return ((byte) type) & 0b00000011;
            }

            return 1 << (((byte)type) & 0b00000011);
        }

        /// <summary>
        /// Returns to the detached state of the parameterless constructor; SetCommand is needed
        /// before further reads.
        /// </summary>
        public void Clear()
        {
            _command = null;
            _position = -1;
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
