using System;
using System.Linq;

namespace OBNELIN.SPICE3 {
	/// <summary>
	/// Represents an extended subsampling command, containing the packed raw payload.
	/// </summary>
	[Serializable]
	public class ExtendedCommand : IDisposable, Utils.IClearable, IEquatable<ExtendedCommand> {
	    /// <summary>
		/// Gets or sets the payload.
		/// </summary>
		public byte[] Payload { get; set; }

		/// <summary>
		/// Default constructor (will lead to a null payload).
		/// </summary>
		public ExtendedCommand() {
			Payload = null;
		}

		/// <summary>
		/// Creates an ExtendedCommand containing a zero-initialized array of the given <paramref name="size"/>.
		/// </summary>
		/// <param name="size">Required size of payload array.</param>
		public ExtendedCommand(int size) {
			Payload = new byte[size];
		}

		/// <summary>
		/// Creates an ExtendedCommand containing the given <paramref name="payload"/>.
		/// </summary>
		/// <param name="payload">Payload data.</param>
		public ExtendedCommand(byte[] payload) {
			// The array is stored by reference; later changes made by the caller show through
			// Payload.
			Payload = payload;
		}

		/// <summary>
		/// Creates an ExtendedCommand containing the given <paramref name="payload"/> converted into a byte array.
		/// </summary>
		/// <param name="payload">Payload data.</param>
		public ExtendedCommand(double[] payload) {
			// Each double occupies 8 bytes in the machine's native byte order; 3 doubles give a
			// 24-byte payload.
			Payload = new byte[8 * payload.Length];
			Buffer.BlockCopy(payload, 0, Payload, 0, Payload.Length);
		}

		public void Clear() {
			Payload = null;
		}

		public void Dispose() {
			Clear();
		}

		public override int GetHashCode() {
			// Hashes the array contents, so two commands with equal contents hash equally.
			// A null Payload hashes to zero.
			if (Payload == null) {
				return 0;
			}
			unchecked {
				int hash = 39 * Payload.Length;
				foreach (byte b in Payload) {
					hash = hash * 31 + b;
				}
				return hash;
			}
		}

		public override bool Equals(object other) {
			if (other == null) {
				return false;
			}
			if (ReferenceEquals(this, other)) {
				return true;
			}
			if (other.GetType() != GetType()) {
				return false;
			}
			return Equals(other as ExtendedCommand);
		}

		public bool Equals(ExtendedCommand other) {
			if (ReferenceEquals(this, other)) {
				return true;
			}
			if (ReferenceEquals(other, null)) {
				return false;
			}
			// A null Payload compares equal only to another command with a null Payload.
			if (Payload == null || other.Payload == null) {
				return Payload == other.Payload;
			}
			return Payload.SequenceEqual(other.Payload);
		}

		/// <summary>
		/// Reads the <paramref name="index"/>th Int32 value from the payload.
		/// </summary>
		/// <param name="index">Value index</param>
		public int GetInt32(int index) {
			// The index counts whole 4-byte values, so index 2 reads bytes 8 to 11 in native byte
			// order.
			return BitConverter.ToInt32(Payload, 4 * index);
		}

		/// <summary>
		/// Reads the <paramref name="index"/>th UInt32 value from the payload.
		/// </summary>
		/// <param name="index">Value index</param>
		public uint GetUInt32(int index) {
			return BitConverter.ToUInt32(Payload, 4 * index);
		}

		/// <summary>
		/// Reads the <paramref name="index"/>th UInt16 value from the payload.
		/// </summary>
		/// <param name="index">Value index</param>
		public ushort GetUInt16(int index) {
			return BitConverter.ToUInt16(Payload, 2 * index);
		}

		/// <summary>
		/// Reads the <paramref name="index"/>th Int16 value from the payload.
		/// </summary>
		/// <param name="index">Value index</param>
		public short GetInt16(int index) {
			return BitConverter.ToInt16(Payload, 2 * index);
		}

		/// <summary>
		/// Reads the <paramref name="index"/>th Double value from the payload.
		/// </summary>
		/// <param name="index">Value index</param>
        public double GetDouble(int index) {
			return BitConverter.ToDouble(Payload, 8 * index);
		}

		/// <summary>
		/// Reads the <paramref name="index"/>th Char value from the payload.
		/// </summary>
		/// <param name="index">Value index</param>
		public char GetChar(int index) {
			return BitConverter.ToChar(Payload, 2 * index);
		}

		/// <summary>
		/// Reads the <paramref name="index"/>th byte from the payload.
		/// </summary>
		/// <param name="index">Byte index</param>
		public byte Get(int index) {
			return Payload[index];
		}
	}
}
