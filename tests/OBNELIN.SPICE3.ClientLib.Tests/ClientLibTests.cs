using System;
using Xunit;

namespace OBNELIN.SPICE3.ClientLib.Tests
{
    public class ClientLibTests
    {
        [Fact]
        public void SerialNumber_PredictsLinkLocalAddresses()
        {
            // Serial 3: IPv4 host part (3 << 2) | 2 = 14; MAC number (3 - 1) * 5 + 1 = 11, eth1 12,
            // so MAC 00:22:4a:01:00:0c becomes the EUI-64 interface ID 0222:4aff:fe01:000c.
            Assert.Equal("169.254.0.14", ClientAPI.PredictIPAddressFromSerialNumber("3", CardDisposition.Internal, false));
            Assert.Equal("fe80::222:4aff:fe01:c", ClientAPI.PredictIPAddressFromSerialNumber("3"));
            Assert.Equal("fe80::222:4aff:fe01:b", ClientAPI.PredictIPAddressFromSerialNumber("3", CardDisposition.ExternalP2P));

            // Serial 16383 wraps the IPv4 host number to 1: (1 << 2) | 2 = 6. MAC number
            // 16382 * 5 + 1 = 81911 = 0x13ff7, eth1 0x13ff8: the carry makes the fourth MAC byte 02.
            Assert.Equal("169.254.0.6", ClientAPI.PredictIPAddressFromSerialNumber("SP316383", CardDisposition.Internal, false));
            Assert.Equal("fe80::222:4aff:fe02:3ff8", ClientAPI.PredictIPAddressFromSerialNumber("SP316383"));

            Assert.Throws<ArgumentException>(() => ClientAPI.PredictIPAddressFromSerialNumber("SP3ABC"));
            Assert.Throws<NotSupportedException>(() => ClientAPI.PredictIPAddressFromSerialNumber("3", CardDisposition.ExternalP2P, false));
        }

        [Fact]
        public void Labels_ResolveToTheirCommandIndex()
        {
            var list = new CommandList();
            list.AppendBranchToLabel("end");
            list.AppendCaseToLabel("end", 5);
            list.AppendDefaultToLabel("end");
            list.AppendLabel("end");
            list.AppendSpiWrite(0, 1u);
            list.ResolveBranchesAndLabels();

            for (int i = 0; i < 3; i++)
                using (var reader = new CommandValueReader((RawCommand)list[i]))
                    Assert.Equal(3, reader.AsInt32);

            // Removing commands drops the label references they held and moves the others.
            list = new CommandList();
            list.AppendSpiWrite(0, 1u);
            list.AppendBranchToLabel("end");
            list.AppendBranchToLabel("end");
            list.AppendBranchToLabel("end");
            list.AppendLabel("end");
            list.AppendSpiWrite(0, 1u);
            list.RemoveRange(1, 2);
            list.ResolveBranchesAndLabels();
            using (var reader = new CommandValueReader((RawCommand)list[1]))
                Assert.Equal(2, reader.AsInt32);

            // Reversing a list of 4 commands moves the branch from 0 to 3 and the label from 2 to 1.
            list = new CommandList();
            list.AppendBranchToLabel("end");
            list.AppendSpiWrite(0, 1u);
            list.AppendLabel("end");
            list.AppendSpiWrite(0, 2u);
            list.AppendSpiWrite(0, 3u);
            list.Reverse();
            list.ResolveBranchesAndLabels();
            using (var reader = new CommandValueReader((RawCommand)list[3]))
                Assert.Equal(1, reader.AsInt32);
        }
    }
}
