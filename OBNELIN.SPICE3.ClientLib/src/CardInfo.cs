using System.Net;

namespace OBNELIN.SPICE3.ClientLib		
{
    /// <summary>
    /// Information that describes a SP-ICE3 Card.
    /// </summary>
    public class CardInfo : System.IEquatable<CardInfo>
    {
        /// <summary>
        /// Gets the IP address of the card.
        /// </summary>
        public IPAddress IP { get; private set; }

        /// <summary>
        /// Gets the port.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Gets the SP-ICE3 serial number of the card.
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CardInfo"/> class.
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        /// <param name="serialNumber">The serial number.</param>
        public CardInfo(IPAddress ipAddress, string serialNumber)
        {
            IP = ipAddress;
            // Every CardInfo built here uses the default port; the port has no public setter.
            Port = ClientAPI.DefaultPort;
            SerialNumber = serialNumber;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return string.Format("{0}: {1}/{2}", SerialNumber, IP, Port);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(CardInfo other)
        {
            // Equality needs address, serial number and port all to match, the same three fields
            // that GetHashCode combines.
            if (null == other) {
                return false;
            } else if (IP.Equals(other.IP) && SerialNumber.Equals(other.SerialNumber)) {
                return Port.Equals(other.Port);
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as CardInfo);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // IP and SerialNumber must be non-null, or this and Equals throw.
            return IP.GetHashCode() ^ SerialNumber.GetHashCode() ^ Port.GetHashCode();
        }
    }
}
