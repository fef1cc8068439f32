/*
 * Describes one I/O controller port (name, direction, data width, port width, starting bit offset
 * and polarity), with value equality so definitions can be compared and hashed; new instances
 * default to output, one data bit, offset 0 and active-low.
 */
using System;

namespace OBNELIN.Marker.Device.IOController
{
    public class PortDefinition
    {
        public String Name { get; set; }
        public PortDirection Direction { get; set; }
        public Int32 DataSize { get; set; }
        public Int32 PortSize { get; set; }
        public Int32 StartingBitOffset { get; set; } = 0;
        public Polarity Polarity { get; set; } = Polarity.ActiveLow;

        public PortDefinition()
        {
            Direction = PortDirection.Out;
            DataSize = 1;
        }

        public override String ToString()
        {
            return $"\"{this.Name}\" - {Direction} - {DataSize}";
        }

        #region Equality members

        /// <summary>
        /// Polarity is not compared, so two ports that differ only in polarity are equal; the name
        /// match ignores case under the current culture, and other must be non-null.
        /// </summary>
        private Boolean Equals(PortDefinition other)
        {
            return
                String.Equals(Name, other.Name, StringComparison.CurrentCultureIgnoreCase) &&
                Direction == other.Direction &&
                DataSize == other.DataSize &&
                PortSize == other.PortSize &&
                StartingBitOffset == other.StartingBitOffset;
        }

        public override Boolean Equals(Object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact runtime type match, so a subclass instance never equals a base
            // PortDefinition.
            if (obj.GetType() != GetType()) return false;
            return Equals((PortDefinition) obj);
        }

        public override Int32 GetHashCode()
        {
            unchecked
            {
                // Lowercasing keeps the hash consistent with the case-insensitive name comparison;
                // a null name contributes 0.
                Int32 hashCode = (Name != null ? Name.ToLower().GetHashCode() : 0);
                // Multiplying by 397 before each XOR mixes the fields, and unchecked lets overflow
                // wrap instead of throwing.
                hashCode = (hashCode * 397) ^ (Int32) Direction;
                hashCode = (hashCode * 397) ^ DataSize;
                hashCode = (hashCode * 397) ^ PortSize;
                hashCode = (hashCode * 397) ^ StartingBitOffset;
                return hashCode;
            }
        }

        #endregion
    }
}
