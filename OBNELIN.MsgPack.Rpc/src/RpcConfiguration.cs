/*
 * Shared connection settings. AddressFamily, Address and Port are read from EndPoint on every
 * access, so they throw NullReferenceException if EndPoint is set to null. BufferSize and
 * ReceiveTimeoutMs start at the defaults below.
 */
using System.Net;
using System.Net.Sockets;

namespace OBNELIN.MsgPack.Rpc
{
    public abstract class RpcConfiguration : IRpcConfiguration
    {
        public IPEndPoint EndPoint { get; set; }
        public AddressFamily AddressFamily { get { return EndPoint.AddressFamily; } }
        public IPAddress Address { get { return EndPoint.Address; } }
        public int Port { get { return EndPoint.Port; } }

        public int BufferSize { get; set; }
        public int ReceiveTimeoutMs { get; set; }
        /// <summary>
        /// 1048576 bytes, that is 1024 × 1024.
        /// </summary>
        internal protected const int DefaultBufferSize = 1048576;
        /// <summary>
        /// 30 seconds. RpcClient uses ReceiveTimeoutMs as the limit when waiting for each reply.
        /// </summary>
        protected const int DefaultReceiveTimeoutMs = 30000;

        protected RpcConfiguration(IPEndPoint endPoint)
        {
            this.EndPoint = endPoint;
            BufferSize = DefaultBufferSize;
            ReceiveTimeoutMs = DefaultReceiveTimeoutMs;
        }
    }
}
