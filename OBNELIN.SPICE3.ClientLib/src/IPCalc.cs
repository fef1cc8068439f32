/*
 * Derives a link-local IP address for a controller interface from its serial number: either an
 * IPv6 fe80:: address or an IPv4 169.254.x.y address, with the second interface (isEth1) getting
 * the neighbouring value.
 */
using System.Net;

namespace OBNELIN.SPICE3.ClientLib
{
    class IPCalc
    {
        public static IPAddress SerialNumberToAddress(int serialNumber, bool isIPv6, bool isEth1)
        {
            if (isIPv6)
            {
                // Example: serial 3 gives (2*5)+1 = 11, or 12 for eth1, so the last three bytes
                // are 01, 00, 0B or 0C. A serial of 0 or below is clamped to 1.
                int lower6Byte = ((serialNumber - 1) * 5) + 1;
                if (lower6Byte < 1)
                    lower6Byte = 1;
                if (isEth1)
                    lower6Byte++;

                return new IPAddress(new byte[]{
                    0xfe,0x80,0,0,0,0,0,0,
                    2,0x22,0x4a,0xff,0xfe,
                    (byte)(0x01+((lower6Byte&0xff0000)>>16)),
                    (byte)((lower6Byte&0xff00)>>8),
                    (byte)(lower6Byte&0xff)
                });
            }
            else
            {
                int lower4Byte = serialNumber;
                if (lower4Byte < 1)
                    lower4Byte = 1;
                else
                {
                    lower4Byte = ((lower4Byte - 1) % 16382) + 1;
                    lower4Byte = lower4Byte << 2;
                }
                if (isEth1)
                    lower4Byte |= 2;

                return new IPAddress(new byte[]{
                    169,254,
                    (byte)((lower4Byte&0xff00)>>8),
                    (byte)(lower4Byte&0xff)
                });
            }
        }
    }
}
