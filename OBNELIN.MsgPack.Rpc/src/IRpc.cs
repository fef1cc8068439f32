/*
 * Public contracts for an RPC endpoint that starts and stops, and for its settings: endpoint,
 * address, port, buffer size and receive timeout.
 */
using System.Net;
using System.Net.Sockets;

namespace OBNELIN.MsgPack.Rpc
{
    public interface IRpc
    {
        IRpcConfiguration Config { get;}

        void Start();

        void Stop();
    }

    public interface IRpcConfiguration
    {
        IPEndPoint EndPoint { get; set; }
        AddressFamily AddressFamily { get; }
        IPAddress Address { get; }
        int Port { get; }
        int BufferSize { get; set; }

        int ReceiveTimeoutMs { get; set; }

    }
}
