/*
 * Client settings. The default endpoint is IPv6 loopback on port 49374, and NotificationEvent
 * holds a callback that receives RpcClientEvent instances.
 */
using System.Net;

namespace OBNELIN.MsgPack.Rpc
{
    public sealed class RpcClientConfiguration : RpcConfiguration
    {
        public delegate void NotificationEventDelegate(RpcClientEvent args);

        public NotificationEventDelegate NotificationEvent { get; set; }

        public RpcClientConfiguration()
            : base(new IPEndPoint(IPAddress.IPv6Loopback, 49374))
        {
        }
    }
}
