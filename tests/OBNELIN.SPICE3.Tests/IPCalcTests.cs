using System;
using OBNELIN.SPICE3.IPCalcLib;
using Xunit;

public class IPCalcTests
{
    // Worked by hand: IPv4 169.254.x.y with x.y = 4 * serial (serials past 16382 wrap), Eth1 two
    // above; MACs 00:22:4a:(1 + high byte) from (serial - 1) * 5 + 1, and fe80:: from the MAC.
    [Theory]
    [InlineData(1000, "169.254.15.160", "169.254.15.162", "00224A011384", "00224A011385", "fe80::222:4aff:fe01:1384")]
    [InlineData(16383, "169.254.0.4", "169.254.0.6", "00224A023FF7", "00224A023FF8", "fe80::222:4aff:fe02:3ff7")]
    public void SerialGivesLinkLocalAddresses(int serial, string ip0, string ip1, string mac0, string mac1, string ipv6)
    {
        var calc = new IPCalc { SerialNumber = serial };
        Assert.Equal(ip0, calc.IPv4AddrEth0.ToString());
        Assert.Equal(ip1, calc.IPv4AddrEth1.ToString());
        Assert.Equal(mac0, BitConverter.ToString(calc.MACAddrEth0).Replace("-", ""));
        Assert.Equal(mac1, BitConverter.ToString(calc.MACAddrEth1).Replace("-", ""));
        Assert.Equal(ipv6, calc.IPv6AddrEth0.ToString());
    }
}
