/*
 * Builds, parses, prints and serialises a command: a command code plus a byte payload whose first
 * byte is a format version and whose next three bytes are a big-endian count of the bytes after
 * the header. The Add overloads append tagged values at the ByteCount offset, grow the buffer
 * through checkAndResize and then advance ByteCount, so ByteCount, not the array length, marks
 * where valid data ends. FromMatch turns a regex match of text shaped like "{ NAME, V1,
 * Type[value] }" into a command through parseVersion, parseParameters and addParameter. ToString
 * walks the values with CommandValueReader and prints text of the same bracketed shape.
 * PackToMessage and UnpackFromMessage move the code and the used part of the payload through
 * MessagePack.
 */
using OBNELIN.SPICE3.Utils;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3
{

	[Serializable]
	public class RawCommand: IDisposable, IClearable, IEquatable<RawCommand>, global::MsgPack.IPackable, global::MsgPack.IUnpackable
	{
		/// <summary>
		/// Set to zero by the constructors and by Clear; no other code here changes it.
		/// </summary>
		internal volatile int _usedCount = 0;
		internal bool       _protectedCommand = false;

		public const int CurrentRawCommandVersion = 1;
		/// <summary>
		/// Every payload starts with this header: one version byte and three length bytes.
		/// </summary>
		public const int HeaderLen = 4;

		/// <summary>
		/// Backing buffer, which may be longer than ByteCount; bytes past ByteCount are spare
		/// capacity, not values. Null means the command carries nothing.
		/// </summary>
		private byte[] _payload;

		/// <summary>
		/// Matches one parameter written as a type name followed by a bracketed value; the value
		/// may hold any character except a closing bracket.
		/// </summary>
		protected static readonly Regex RgxParam = new Regex("(?<Type>[A-Za-z][A-Za-z0-9]*)\\s*\\[(?<Value>[^\\]]*)\\]");
		/// <summary>
		/// Matches a command name, an optional ", V" plus digits for the version, then any number
		/// of comma-separated parameters; because RgxParam's pattern is embedded, the Type and
		/// Value groups capture once per parameter, in order.
		/// </summary>
		protected static readonly Regex RgxCommand = new Regex("(?<Command>[A-Za-z][A-Za-z0-9]*)\\s*(,\\s*V(?<Version>[\\d]+))?\\s*(,\\s*" + RgxParam + "\\s*)*");
		/// <summary>
		/// Same as RgxCommand but wrapped in braces, with optional square brackets inside them and
		/// an optional "[digits]" prefix before the opening brace.
		/// </summary>
		protected static readonly Regex RgxBracketedCommand = new Regex("(?:\\[\\d+\\])?\\{\\s*\\[?\\s*" + RgxCommand + "\\s*\\]?\\s*\\}");

		/// <summary>
		/// The short acronym of each code, the name RgxCommand reads; the client library's CCA_ names
		/// stand for the same values and are not printed.
		/// </summary>
		private static readonly Dictionary<CommandCode, string> _acronyms = Enum.GetNames(typeof(CommandCodeAcronym))
			.Where(name => !name.StartsWith("CCA_"))
			.ToDictionary(name => (CommandCode)Enum.Parse(typeof(CommandCodeAcronym), name));

		public CommandCode CmdCode { get; set; }

		public byte[] Payload
		{
			get => _payload;
			// Null and empty arrays both leave the command without a payload; any other array must
			// hold at least the header and, with HeaderLen added to its length, stay within 921600
			// bytes. The array is stored as given, not copied.
			protected set
			{
				if (value == null || value.Length == 0)
				{
					_payload = null;
					return;
				}

				if (value.Length + HeaderLen > 921600)
					throw new ArgumentException(String.Format("Command {0} exceeds the maximum allowed command size of {1} bytes. Please split into several commands. {2}", CmdCode, 921600, Dump(value, 8)));

				if (value.Length < HeaderLen)
					throw new ArgumentException(String.Format("Command {0}'s payload is shorter than {1} bytes. {2}", CmdCode, HeaderLen, Dump(value, 8)));

				_payload = value;
			}
		}

		/// <summary>
		/// Writes "[length]" and then each byte as two hex digits, so a 10-byte array 1..10 with
		/// the default limit gives "[10] 01 02 03 04 05 06 07 08 ..". Null gives null, and a limit
		/// of zero or less prints every byte.
		/// </summary>
		private static String Dump(byte[] bytes, int truncateLength = 8)
		{
			if (bytes == null)
				return null;

			bool truncating = truncateLength > 0 && bytes.Length > truncateLength;
			int  lastIndex  = truncating ? truncateLength : bytes.Length;
			String ByteDumpHeader = $"[{bytes.Length}]";

			// 'XX ' + *' ..' (only when truncating)
			int maxCapacity =
				ByteDumpHeader.Length +
				(lastIndex << 1) + // 2 chars per byte
				lastIndex + // one space per byte
				(truncating ? 3 : 0); // ' ..'

			StringBuilder builder = new StringBuilder(ByteDumpHeader, maxCapacity);

			for (int offset = 0; offset < lastIndex; offset++)
			{
				builder.Append(' ');
				builder.Append(bytes[offset].ToString("X2"));
			}

			if (truncating)
				builder.Append(" ..");

			return builder.ToString();
		}

		public int Version
		{
			// With no payload there is no version byte, so the current version is reported.
			get => Payload != null ? Payload[0] : CurrentRawCommandVersion;
			// Needs a payload; only the low eight bits are kept, so 300 is stored as 44.
			private set => Payload[0] = (byte)(value & 0xFF);
		}

		public int ByteCount
		{
			// Reads bytes 1 to 3 as a big-endian 24-bit count and adds HeaderLen back, so bytes 00
			// 00 09 give 13; a command with no payload reports 0.
			get => Payload != null ? ((Payload[1] << 16) | (Payload[2] << 8) | Payload[3]) + HeaderLen : 0;
			private set
			{
				// Setting a count on a command with no payload first creates a header-only buffer.
				if (Payload == null)
					Payload = new byte[HeaderLen];

				// The stored count leaves out the header: setting 13 writes 00 00 09.
				value -= HeaderLen;
				Payload[1] = (byte)((value >> 16) & 0xFF);
				Payload[2] = (byte)((value >> 8) & 0xFF);
				Payload[3] = (byte)(value & 0xFF);
			}
		}

		/// <summary>
		/// Shares the other command's payload array rather than copying it; CloneFrom makes an
		/// independent copy.
		/// </summary>
		protected RawCommand(RawCommand other) : this(other.CmdCode, other.Payload)
		{}

		protected RawCommand() : this(CommandCode.NOOP)
		{}

		protected RawCommand(CommandCode cmd) : this(cmd, null)
		{}

		protected RawCommand(CommandCode cmd, byte[] payload)
		{
			_usedCount = 0;
			Init(cmd, payload);
		}

		protected RawCommand(CommandCode cmd, int initialSize)
		{
			_usedCount = 0;
			Init(cmd, initialSize);
		}

		/// <summary>
		/// Allocates room for the header plus initialSize value bytes, writes the current version
		/// and sets an empty count, so Add can write at offset HeaderLen at once.
		/// </summary>
		protected void Init(CommandCode cmd, int initialSize)
		{
			CmdCode = cmd;
			Payload = new byte[HeaderLen + initialSize];
			Payload[0] = CurrentRawCommandVersion;
			ByteCount = HeaderLen;
		}

		/// <summary>
		/// Uses the given array as the buffer without copying, so later Adds write into the
		/// caller's array until a resize replaces it.
		/// </summary>
		public void Init(CommandCode cmd, byte[] payload)
		{
			CmdCode = cmd;
			Payload = payload;
		}

		/// <summary>
		/// Keeps any existing buffer and only empties its value count, so the buffer is reused
		/// without allocating.
		/// </summary>
		public void Init(CommandCode cmd)
		{
			CmdCode = cmd;
			if (_payload != null)
				ClearValues();
		}

		/// <summary>
		/// Drops the payload and resets the code to NOOP and the usage counter to zero; Dispose
		/// does the same.
		/// </summary>
		public void Clear()
		{
			_usedCount = 0;
			Init(CommandCode.NOOP, null);
		}

		/// <summary>
		/// Removes all values by setting the count back to the header size; old bytes stay in the
		/// buffer past ByteCount. With no payload, the ByteCount setter creates a header-only
		/// buffer.
		/// </summary>
		public void ClearValues() => ByteCount = HeaderLen;

		public void Dispose() => Clear();

		/// <summary>
		/// The other payload is duplicated in full, including spare bytes past its ByteCount, so
		/// the two commands never share a buffer.
		/// </summary>
		public void CloneFrom(RawCommand other)
		{
			byte[] payload;
			if (other.Payload == null)
				payload = null;
			else
			{
				payload = new byte[other.Payload.Length];
				Array.Copy(other.Payload, 0, payload, 0, other.Payload.Length);
			}

			Init(other.CmdCode, payload);
		}

		/// <summary>
		/// Only the code and ByteCount are hashed, not the payload bytes, so commands that Equals
		/// treats as equal always hash alike; byteCount is 0 only when there is no payload.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = -242329081;
			hash = (hash * -1521134295) + CmdCode.GetHashCode();

			int byteCount = ByteCount;
			if (byteCount > 0)
				hash = (hash * -1521134295) + byteCount.GetHashCode();

			return hash;
		}
		public override bool Equals(Object other) => other is RawCommand rc && Equals(rc);
		public           bool Equals(RawCommand other)
		{
			if ((object)this == (object)other)
				return true;

			if (other == null)
				return false;

			if (CmdCode != other.CmdCode)
				return false;

			// The same array, or two null payloads, means identical content without comparing
			// bytes.
			if (Payload == other.Payload)
				return true;

			int byteCount = ByteCount;
			if (byteCount != other.ByteCount)
				return false;

			// Equal counts of 0 mean neither command has a payload; otherwise both buffers and the
			// used length, header included, go to Utils.Comparer.Compare.
			return byteCount == 0 || Utils.Comparer.Compare(Payload, other.Payload, byteCount);
		}

		/// <summary>
		/// Each scalar Add writes one type tag byte and then the value's BitConverter bytes, which
		/// follow the machine's byte order.
		/// </summary>
		public void Add(int val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.Int32, resizeBuffer);
		public void Add(uint val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.UInt32, resizeBuffer);
		public void Add(double val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.Double, resizeBuffer);
		public void Add(short val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.Int16, resizeBuffer);
		public void Add(ushort val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.UInt16, resizeBuffer);
		public void Add(long val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.Int64, resizeBuffer);
		public void Add(ulong val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.UInt64, resizeBuffer);
		public void Add(bool val, bool resizeBuffer = true) => add(BitConverter.GetBytes(val), CommandValueType.Bool, resizeBuffer);

		/// <summary>
		/// With resizeBuffer false no capacity check is made, so the caller must already have
		/// reserved room, for example through Init with an initial size. Adding an Int32 to an
		/// empty command (ByteCount 4) puts the tag at index 4 and the value at 5 to 8, and sets
		/// ByteCount to 9.
		/// </summary>
		private void add(byte[] bytes, CommandValueType type, bool resizeBuffer)
		{
			int offset = ByteCount;
			// newCount is the ByteCount after this value: the old count, the value bytes and one
			// tag byte.
			int newCount = resizeBuffer ? checkAndResize(ref offset, bytes.Length) : offset + bytes.Length + 1;

			Payload[offset++] = (byte)type;
			Buffer.BlockCopy(bytes, 0, Payload, offset, bytes.Length);
			ByteCount = newCount;
		}

		/// <summary>
		/// Coordinate overloads write one tag followed by each coordinate in turn, with no element
		/// count.
		/// </summary>
		public void Add(double x, double y, bool resizeBuffer = true) =>
			add(CommandValueType.Point2D, resizeBuffer, BitConverter.GetBytes(x), BitConverter.GetBytes(y));

		public void Add(Point2D val, bool resizeBuffer = true) =>
			add(CommandValueType.Point2D, resizeBuffer, BitConverter.GetBytes(val.X), BitConverter.GetBytes(val.Y));

		public void Add(double x, double y, double z, bool resizeBuffer = true) =>
			add(CommandValueType.Point3D, resizeBuffer, BitConverter.GetBytes(x), BitConverter.GetBytes(y), BitConverter.GetBytes(z));

		public void Add(Point3D val, bool resizeBuffer = true) =>
			add(CommandValueType.Point3D, resizeBuffer, BitConverter.GetBytes(val.X), BitConverter.GetBytes(val.Y), BitConverter.GetBytes(val.Z));

		public void Add(double x, double y, double z, double m, bool resizeBuffer = true) =>
			add(CommandValueType.Point4D, resizeBuffer, BitConverter.GetBytes(x), BitConverter.GetBytes(y), BitConverter.GetBytes(z), BitConverter.GetBytes(m));

		public void Add(Point4D val, bool resizeBuffer = true) =>
			add(CommandValueType.Point4D, resizeBuffer, BitConverter.GetBytes(val.X), BitConverter.GetBytes(val.Y), BitConverter.GetBytes(val.Z), BitConverter.GetBytes(val.M));

		public void Add(int x, int y, bool resizeBuffer = true) =>
			add(CommandValueType.Point2DInt, resizeBuffer, BitConverter.GetBytes(x), BitConverter.GetBytes(y));

		public void Add(Point2DInt val, bool resizeBuffer = true) =>
			add(CommandValueType.Point2DInt, resizeBuffer, BitConverter.GetBytes(val.X), BitConverter.GetBytes(val.Y));

		public void Add(int x, int y, int z, bool resizeBuffer = true) =>
			add(CommandValueType.Point3DInt, resizeBuffer, BitConverter.GetBytes(x), BitConverter.GetBytes(y), BitConverter.GetBytes(z));

		public void Add(Point3DInt val, bool resizeBuffer = true) =>
			add(CommandValueType.Point3DInt, resizeBuffer, BitConverter.GetBytes(val.X), BitConverter.GetBytes(val.Y), BitConverter.GetBytes(val.Z));

		public void Add(int x, int y, int z, int m, bool resizeBuffer = true) =>
			add(CommandValueType.Point4DInt, resizeBuffer, BitConverter.GetBytes(x), BitConverter.GetBytes(y), BitConverter.GetBytes(z), BitConverter.GetBytes(m));

		public void Add(Point4DInt val, bool resizeBuffer = true) =>
			add(CommandValueType.Point4DInt, resizeBuffer, BitConverter.GetBytes(val.X), BitConverter.GetBytes(val.Y), BitConverter.GetBytes(val.Z), BitConverter.GetBytes(val.M));

		/// <summary>
		/// Sums the parts first so the buffer is sized once, then writes the tag and copies the
		/// parts back to back in argument order.
		/// </summary>
		private void add(CommandValueType type, bool resizeBuffer, params byte[][] bytes)
		{
			int offset = ByteCount;
			int length = 0;
			foreach (byte[] part in bytes)
				length += part.Length;

			int newCount = resizeBuffer ? checkAndResize(ref offset, length) : offset + length + 1;

			Payload[offset++] = (byte)type;
			for (int i = 0; i < bytes.Length; i++)
			{
				Buffer.BlockCopy(bytes[i], 0, Payload, offset, bytes[i].Length);
				offset += bytes[i].Length;
			}

			ByteCount = newCount;
		}

		/// <summary>
		/// Ensures room for len value bytes plus one tag byte after count, and returns the
		/// resulting total count. With no payload, ByteCount was 0, so count and required are both
		/// moved past the header: an Int32 then gets offset 4 and required 9, and Init, which adds
		/// HeaderLen again, allocates 13 bytes. A 20-byte buffer that needs 25 grows to 30, and one
		/// that needs 40 grows to 40.
		/// </summary>
		private int checkAndResize(ref int count, int len)
		{
			int required = count + len + 1;

			if (Payload == null)
			{
				count += HeaderLen;
				required += HeaderLen;
				Init(CmdCode, required);
			}
			else if (required > Payload.Length)
			{
				if (required + HeaderLen > 921600)
					throw new ArgumentException(String.Format("Command exceeds the maximum allowed command size of {0} bytes. Please split into several commands.", 921600));

				// Grows by at least half the current size, up to the maximum command size, so
				// repeated appends stay amortised linear.
				Array.Resize(ref _payload, Math.Min(Math.Max(Payload.Length + (Payload.Length >> 1), required), 921600 - HeaderLen));
			}

			return required;
		}

		/// <summary>
		/// An array value starts with its tag and a three-byte big-endian count of elements, not
		/// bytes; only the low 24 bits of count are kept.
		/// </summary>
		private void writeArrayHeader(ref int offset, CommandValueType type, int count)
		{
			Payload[offset++] = (byte)type;
			Payload[offset++] = (byte)((count >> 16) & 0xFF);
			Payload[offset++] = (byte)((count >> 8) & 0xFF);
			Payload[offset++] = (byte)(count & 0xFF);
		}

		/// <summary>
		/// Copies bytes at offset and moves offset past them, so consecutive calls lay values end
		/// to end.
		/// </summary>
		private void writeBytes(ref int offset, byte[] bytes)
		{
			Buffer.BlockCopy(bytes, 0, Payload, offset, bytes.Length);
			offset += bytes.Length;
		}

		public void Add(byte[] val, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			int length = val.Length;
			// The extra 3 reserves the element-count bytes; with the tag, a 5-byte array added at
			// ByteCount 4 ends at 4 + 1 + 3 + 5 = 13.
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			writeArrayHeader(ref offset, CommandValueType.ByteArr, val.Length);
			Buffer.BlockCopy(val, 0, Payload, offset, length);
			ByteCount = newCount;
		}

		public void Add(ushort[] val, bool resizeBuffer = true) => Add(val, 0, val.Length, resizeBuffer);

		/// <summary>
		/// start and count are element positions; Buffer.BlockCopy works in bytes, hence the sizeof
		/// scaling.
		/// </summary>
		public void Add(ushort[] val, int start, int count, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			int length = count * sizeof(ushort);
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			writeArrayHeader(ref offset, CommandValueType.UInt16Arr, count);
			Buffer.BlockCopy(val, start * sizeof(ushort), Payload, offset, length);
			ByteCount = newCount;
		}

		public void Add(double[] val, bool resizeBuffer = true) => Add(val, 0, val.Length, resizeBuffer);

		public void Add(double[] val, int start, int count, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			int length = count * sizeof(double);
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			writeArrayHeader(ref offset, CommandValueType.DoubleArr, count);
			Buffer.BlockCopy(val, start * sizeof(double), Payload, offset, length);
			ByteCount = newCount;
		}

		public void Add(IEnumerable<Point2D> val, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			// The sequence is enumerated twice, once to count and once to write, so it must yield
			// the same items both times for the written data to fill the reserved length.
			int count = val.Count();
			int length = count * 2 * sizeof(double);
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			writeArrayHeader(ref offset, CommandValueType.Point2DArr, count);
			foreach (Point2D point in val)
			{
				writeBytes(ref offset, BitConverter.GetBytes(point.X));
				writeBytes(ref offset, BitConverter.GetBytes(point.Y));
			}

			ByteCount = newCount;
		}

		public void Add(IEnumerable<Point3D> val, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			int count = val.Count();
			int length = count * 3 * sizeof(double);
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			writeArrayHeader(ref offset, CommandValueType.Point3DArr, count);
			foreach (Point3D point in val)
			{
				writeBytes(ref offset, BitConverter.GetBytes(point.X));
				writeBytes(ref offset, BitConverter.GetBytes(point.Y));
				writeBytes(ref offset, BitConverter.GetBytes(point.Z));
			}

			ByteCount = newCount;
		}

		public void Add(IEnumerable<Point2DInt> val, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			int count = val.Count();
			int length = count * 2 * sizeof(int);
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			writeArrayHeader(ref offset, CommandValueType.Point2DIntArr, count);
			foreach (Point2DInt point in val)
			{
				writeBytes(ref offset, BitConverter.GetBytes(point.X));
				writeBytes(ref offset, BitConverter.GetBytes(point.Y));
			}

			ByteCount = newCount;
		}

		public void Add(IEnumerable<Point3DInt> val, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			int count = val.Count();
			int length = count * 3 * sizeof(int);
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			writeArrayHeader(ref offset, CommandValueType.Point3DIntArr, count);
			foreach (Point3DInt point in val)
			{
				writeBytes(ref offset, BitConverter.GetBytes(point.X));
				writeBytes(ref offset, BitConverter.GetBytes(point.Y));
				writeBytes(ref offset, BitConverter.GetBytes(point.Z));
			}

			ByteCount = newCount;
		}

		public void Add(IList<JumpAndShootItem<Point2D>> val, bool resizeBuffer = true)
		{
			int offset = ByteCount;
			// count is the number of doubles, four per item, because the items are stored as a
			// plain DoubleArr.
			int count = 4 * val.Count();
			int length = count * sizeof(double);
			int newCount = resizeBuffer ? checkAndResize(ref offset, length + 3) : offset + length + 1 + 3;

			// each item is written as four doubles: X, Y, delay, exposure time
			writeArrayHeader(ref offset, CommandValueType.DoubleArr, count);
			foreach (JumpAndShootItem<Point2D> item in val)
			{
				writeBytes(ref offset, BitConverter.GetBytes(item.Position.X));
				writeBytes(ref offset, BitConverter.GetBytes(item.Position.Y));
				writeBytes(ref offset, BitConverter.GetBytes(item.Delay));
				writeBytes(ref offset, BitConverter.GetBytes(item.ExposureTime));
			}

			ByteCount = newCount;
		}

		/// <summary>
		/// Prints "{ acronym, TypeAcronym[ value ] ... }", using the short name from _acronyms when
		/// there is one and otherwise the CommandCodeAcronym name of the code. A value type not
		/// listed below throws NotSupportedException.
		/// </summary>
		public override String ToString()
		{
			using (CommandValueReader reader = new CommandValueReader(this))
			{
				StringBuilder builder = new StringBuilder();
				builder.AppendFormat("{{ {0}", _acronyms.TryGetValue(CmdCode, out var acronym) ? acronym : ((CommandCodeAcronym)CmdCode).ToString());

				CommandValueType type;
				// PeekType gives Invalid after the last value.
				while ((type = reader.PeekType) != CommandValueType.Invalid)
				{
					builder.AppendFormat(", {0}[ ", (CommandValueTypeAcronym)type);

					// Array values are printed by the array value's own ToString.
					if (reader.IsArray)
						builder.Append(reader.AsArray.ToString());
					else
					{
						switch (type)
						{
							case CommandValueType.Bool:
								builder.Append(reader.AsBool);
								break;
							case CommandValueType.Byte:
								builder.Append(reader.AsByte);
								break;
							case CommandValueType.Int16:
								builder.Append(reader.AsInt16);
								break;
							case CommandValueType.Int32:
								builder.Append(reader.AsInt32);
								break;
							case CommandValueType.Int64:
								builder.Append(reader.AsInt64);
								break;
							case CommandValueType.UInt16:
								builder.Append(reader.AsUInt16);
								break;
							case CommandValueType.UInt32:
								builder.Append(reader.AsUInt32);
								break;
							case CommandValueType.UInt64:
								builder.Append(reader.AsUInt64);
								break;
							case CommandValueType.Double:
								// Invariant culture keeps the decimal point fixed whatever the
								// current culture is, matching how addParameter reads doubles.
								builder.AppendFormat(CultureInfo.InvariantCulture, "{0}", reader.AsDouble);
								break;
							case CommandValueType.Point2D:
								builder.Append((object)reader.AsPoint2D);
								break;
							case CommandValueType.Point3D:
								builder.Append((object)reader.AsPoint3D);
								break;
							case CommandValueType.Point4D:
								builder.Append((object)reader.AsPoint4D);
								break;
							case CommandValueType.Point2DInt:
								builder.Append((object)reader.AsPoint2DInt);
								break;
							case CommandValueType.Point3DInt:
								builder.Append((object)reader.AsPoint3DInt);
								break;
							case CommandValueType.Point4DInt:
								builder.Append((object)reader.AsPoint4DInt);
								break;
							default:
								throw new NotSupportedException(String.Format("Printing value from type {0} is not supported", type));
						}
					}

					builder.Append(" ]");
				}

				builder.Append(" }");
				return builder.ToString();
			}
		}

		/// <summary>
		/// Takes a match of RgxCommand or RgxBracketedCommand. An unknown name is still parsed,
		/// using the default code, and the result is then passed with that name to
		/// CommandValidator.ConvertObsoleteCommand.
		/// </summary>
		protected static RawCommand FromMatch(Match commandMatch)
		{
			if (!commandMatch.Success || !commandMatch.Groups["Command"].Success)
				throw new ArgumentException(String.Format("{0} is not a valid command.", commandMatch));

			String commandName = commandMatch.Groups["Command"].Value;
			bool isKnown = Enum.TryParse(commandName, out CommandCodeAcronym acronym);

			// The 16-byte initial capacity means a payload exists before parseVersion writes the
			// version byte.
			RawCommand command = new RawCommand(isKnown ? (CommandCode)acronym : default(CommandCode), 16);
			command.parseVersion(commandMatch);
			command.parseParameters(commandMatch);

			if (!isKnown)
				return CommandValidator.ConvertObsoleteCommand(commandName, command);

			return command;
		}

		private void parseVersion(Match commandMatch)
		{
			// Missing or unparsable version digits fall back to CurrentRawCommandVersion; the
			// setter keeps only the low byte.
			Version = commandMatch.Groups["Version"].Success && int.TryParse(commandMatch.Groups["Version"].Value, out int version)
				? version
				: CurrentRawCommandVersion;
		}

		private void parseParameters(Match commandMatch)
		{
			// A command with no parameters keeps an empty value count.
			if (!commandMatch.Groups["Type"].Success || !commandMatch.Groups["Value"].Success)
				return;

			int index = 0;
			// The Type and Value groups hold one capture per parameter in the same order, so the
			// running index pairs each type with its value. A type name that
			// CommandValue.ParseType cannot resolve throws FormatException.
			foreach (Capture typeCapture in commandMatch.Groups["Type"].Captures)
			{
				CommandValueType? type = CommandValue.ParseType(typeCapture.Value);
				if (!type.HasValue)
					throw new FormatException(String.Format("{0} is not a valid parameter type.", typeCapture));

				addParameter(type.Value, commandMatch.Groups["Value"].Captures[index++].Value);
			}
		}

		/// <summary>
		/// Splits a point list on ')': "(p) (q)" becomes "(p" and " (q", and empty pieces are
		/// dropped.
		/// </summary>
		private static String[] splitPoints(String value) =>
			value.Trim().Split(new[] { ')' }, StringSplitOptions.RemoveEmptyEntries);

		/// <summary>
		/// Keeps the text after the first '(', so "(p" becomes "p"; a piece without '(' is kept
		/// whole because IndexOf returns -1.
		/// </summary>
		private static String pointText(String part) => part.Substring(part.IndexOf('(') + 1);

		private void addParameter(CommandValueType cvt, String value)
		{
			// Each array parameter is parsed from space-separated items or parenthesised points
			// and added as one array value.
			if (CommandValueReader.IsArrayType(cvt))
			{
				String[] parts;
				switch (cvt)
				{
					case CommandValueType.ByteArr:
					{
						// Byte items are read as hexadecimal, so "0A FF" gives 10 and 255.
						parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						byte[] values = new byte[parts.Length];
						for (int i = 0; i < parts.Length; i++)
							values[i] = Convert.ToByte(parts[i], 16);
						Add(values, true);
						return;
					}
					case CommandValueType.DoubleArr:
					{
						parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						double[] values = new double[parts.Length];
						for (int i = 0; i < parts.Length; i++)
							values[i] = Convert.ToDouble(parts[i], CultureInfo.InvariantCulture);
						Add(values, true);
						return;
					}
					case CommandValueType.UInt16Arr:
					{
						parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						ushort[] values = new ushort[parts.Length];
						for (int i = 0; i < parts.Length; i++)
							values[i] = Convert.ToUInt16(parts[i]);
						Add(values, true);
						return;
					}
					case CommandValueType.Point2DIntArr:
					{
						parts = splitPoints(value);
						Point2DInt[] values = new Point2DInt[parts.Length];
						for (int i = 0; i < parts.Length; i++)
							values[i] = Point2DInt.FromString(pointText(parts[i]));
						Add((IEnumerable<Point2DInt>)values, true);
						return;
					}
					case CommandValueType.Point3DIntArr:
					{
						parts = splitPoints(value);
						Point3DInt[] values = new Point3DInt[parts.Length];
						for (int i = 0; i < parts.Length; i++)
							values[i] = Point3DInt.FromString(pointText(parts[i]));
						Add((IEnumerable<Point3DInt>)values, true);
						return;
					}
					case CommandValueType.Point2DArr:
					{
						parts = splitPoints(value);
						Point2D[] values = new Point2D[parts.Length];
						for (int i = 0; i < parts.Length; i++)
							values[i] = Point2D.FromString(pointText(parts[i]));
						Add((IEnumerable<Point2D>)values, true);
						return;
					}
					case CommandValueType.Point3DArr:
					{
						parts = splitPoints(value);
						Point3D[] values = new Point3D[parts.Length];
						for (int i = 0; i < parts.Length; i++)
							values[i] = Point3D.FromString(pointText(parts[i]));
						Add((IEnumerable<Point3D>)values, true);
						return;
					}
					// Array types without a case here throw.
					default:
						throw new NotSupportedException(String.Format("Printing array value from type {0} is not supported", cvt));
				}
			}

			// Scalars other than Double are converted with the current culture's rules.
			switch (cvt)
			{
				case CommandValueType.Bool:
					Add(Convert.ToBoolean(value), true);
					return;
				case CommandValueType.Byte:
					// A Byte parameter goes through the short overload, so it is stored tagged as
					// Int16.
					Add((short)Convert.ToByte(value), true);
					return;
				case CommandValueType.Int16:
					Add(Convert.ToInt16(value), true);
					return;
				case CommandValueType.Int32:
					Add(Convert.ToInt32(value), true);
					return;
				case CommandValueType.Int64:
					Add(Convert.ToInt64(value), true);
					return;
				case CommandValueType.UInt16:
					Add(Convert.ToUInt16(value), true);
					return;
				case CommandValueType.UInt32:
					Add(Convert.ToUInt32(value), true);
					return;
				case CommandValueType.UInt64:
					Add(Convert.ToUInt64(value), true);
					return;
				case CommandValueType.Double:
					Add(Convert.ToDouble(value, CultureInfo.InvariantCulture), true);
					return;
				case CommandValueType.Point2D:
					Add(Point2D.FromString(value), true);
					return;
				case CommandValueType.Point3D:
					Add(Point3D.FromString(value), true);
					return;
				case CommandValueType.Point4D:
					Add(Point4D.FromString(value), true);
					return;
				case CommandValueType.Point2DInt:
					Add(Point2DInt.FromString(value), true);
					return;
				case CommandValueType.Point3DInt:
					Add(Point3DInt.FromString(value), true);
					return;
				case CommandValueType.Point4DInt:
					Add(Point4DInt.FromString(value), true);
					return;
				default:
					throw new NotSupportedException(String.Format("Printing value from type {0} is not supported", cvt));
			}
		}

		/// <summary>
		/// Writes a two-element array: the code as an int, then only the used bytes of the payload,
		/// header included, so spare capacity is never sent.
		/// </summary>
		public void PackToMessage(global::MsgPack.Packer packer, global::MsgPack.PackingOptions options)
		{
			packer.PackArrayHeader(2);
			packer.Pack((int)CmdCode);
			packer.PackBinary(Payload, 0, ByteCount);
		}

		public void UnpackFromMessage(global::MsgPack.Unpacker unpacker)
		{
			// Reads the code and then the binary payload, in the order PackToMessage writes them.
			unpacker.Read();
			CmdCode = (CommandCode)unpacker.LastReadData.AsInt32();

			unpacker.Read();
			byte[] payload = unpacker.LastReadData.AsBinary();
			if (payload == null || payload.Length == 0)
			{
				Payload = null;
				return;
			}

			// The received array becomes the buffer as it is, so it must pass the setter's size
			// checks, and it has no spare capacity for later Adds.
			Payload = payload;
		}
	}
}
