/*
 * Read-only bundle passed from makeUdpServerInfo to Run: the listening socket, the prepared reply
 * bytes, its network interface and the LOCATION URL.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace OBNELIN.SPICE3.UPnP {
    public sealed class UdpServerInfo {

        public UdpClient Client { get; }
        public byte[] ResponseData { get; }
        public NetworkInterface Nic { get; }
        public string Location { get; }

        public UdpServerInfo(UdpClient uc, byte[] rd, NetworkInterface ni, string loc) {
            Client = uc;
            ResponseData = rd;
            Nic = ni;
            Location = loc;
        }
    }
}
