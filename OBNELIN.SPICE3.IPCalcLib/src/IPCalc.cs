/*
 * Derives two link-local IPv4 addresses, two MAC addresses and two link-local IPv6 addresses from
 * one serial number. Each set of SerialNumber recomputes all six properties, IPv4 first, then MAC
 * and IPv6, so they stay null until the setter has run once. The IPv6 addresses are built from the
 * MAC bytes, so the MAC step must come before them.
 */
using System.Linq;
using System.Net;

namespace OBNELIN.SPICE3.IPCalcLib
{
    /// <summary>
    /// Provides methods to convert SPICE serial number to IP and MAC addresses
    /// </summary>
    public class IPCalc
    {
        /// <summary>
        /// Serials wrap modulo this value; 16382 * 4 + 2 = 65530 still fits in the last two IPv4
        /// bytes.
        /// </summary>
        private const int MAX_USABLE_SERIAL_NUMBER = 16382;

        private int _serialNumber;
        /// <summary>
        /// SPICE serial number
        /// </summary>
        public int SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                _serialNumber = value;
                SerialNumberToAddresses();
            }
        }

        /// <summary>
        /// Ethernet interface 0 IPv4 address
        /// </summary>
        public IPAddress IPv4AddrEth0 { get; private set; }

        /// <summary>
        /// Ethernet interface 1 IPv4 address
        /// </summary>
        public IPAddress IPv4AddrEth1 { get; private set; }

        /// <summary>
        /// Ethernet interface 0 IPv6 address
        /// </summary>
        public IPAddress IPv6AddrEth0 { get; private set; }

        /// <summary>
        /// Ethernet interface 1 IPv6 address
        /// </summary>
        public IPAddress IPv6AddrEth1 { get; private set; }

        /// <summary>
        /// Ethernet interface 0 MAC addresss
        /// </summary>
        public byte[] MACAddrEth0 { get; private set; }

        /// <summary>
        /// Ethernet interface 1 MAC addresss
        /// </summary>
        public byte[] MACAddrEth1 { get; private set; }

        private void SerialNumberToAddresses()
        {
            SerialNumberToIPv4Address();
            SerialNumberToMACAndIPv6Address();
        }

        private void SerialNumberToIPv4Address()
        {
            int snTmp = _serialNumber;

            if (snTmp < 1)
            {
                snTmp = 1;
            }
            else
            {
                // compute unique IP
                snTmp = ((snTmp - 1) % MAX_USABLE_SERIAL_NUMBER) + 1;
                snTmp = snTmp * 4;

            }

            byte[] ipv4 = new byte[4] { 0xA9, 0xFE, (byte)((snTmp & 0xFF00) / 0x100), (byte)(snTmp & 0xFF) };
            
            IPv4AddrEth0 = new IPAddress(ipv4);

            snTmp += 2;
            ipv4 = new byte[4] { 0xA9, 0xFE, (byte)((snTmp & 0xFF00) / 0x100), (byte)(snTmp & 0xFF) };

            IPv4AddrEth1 = new IPAddress(ipv4);
        }

        private void SerialNumberToMACAndIPv6Address()
        {
            // Each serial reserves five consecutive values (serial 1 gives 1, serial 2 gives 6),
            // and Eth1 takes the next one.
            int snTmp = ((_serialNumber - 1) * 5) + 1;

            if (snTmp < 1)
            {
                snTmp = 1;
            }

            int snTmp1 = snTmp + 1;

            // Under the fixed 00:22:4A prefix, serial 2 yields 00:22:4A:01:00:06 for Eth0 and
            // ...:01:00:07 for Eth1.
            MACAddrEth0 = new byte[6] { 0x00, 0x22, 0x4a, 
                                           (byte)(1 + ((snTmp & 0xFF0000) >> 16)), 
                                           (byte)((snTmp & 0xFF00) >> 8), 
                                           (byte)(snTmp & 0xFF) };

            MACAddrEth1 = new byte[6] { 0x00, 0x22, 0x4a, 
                                           (byte)(1 + ((snTmp1 & 0xFF0000) >> 16)),
                                           (byte)((snTmp1 & 0xFF00) >> 8), 
                                           (byte)(snTmp1 & 0xFF) };

            // Provide a fixed, link-local IPv6 address based on the MAC address (must be unique)
            var macSlice1 = MACAddrEth0.ToList();
            // Inserting FF FE after the third byte turns the 6-byte MAC into an 8-byte modified
            // EUI-64 interface identifier.
            macSlice1.Insert(3, (byte)0xFF);
            macSlice1.Insert(4, (byte)0xFE);
            // Flips the universal/local bit, so 0x00 becomes 0x02.
            macSlice1[0] ^= (byte)0x02;

            var macSlice2 = MACAddrEth1.ToList();
            macSlice2.Insert(3, (byte)0xFF);
            macSlice2.Insert(4, (byte)0xFE);
            macSlice2[0] ^= (byte)0x02;

            // The fe80::/64 prefix plus the 8-byte identifier makes the 16 bytes IPAddress needs;
            // serial 2 gives fe80::222:4aff:fe01:6.
            byte[] ipv6Prefix = new byte[] { 0xFE, 0x80, 0, 0, 0, 0, 0, 0 };
            macSlice1.InsertRange(0, ipv6Prefix);
            macSlice2.InsertRange(0, ipv6Prefix);

            IPv6AddrEth0 = new IPAddress(macSlice1.ToArray());
            IPv6AddrEth1 = new IPAddress(macSlice2.ToArray());
        }
    }
}
