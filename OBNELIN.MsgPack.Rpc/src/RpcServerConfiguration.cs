/*
 * Server settings. By default the server listens on the IPv6 any-address at port 49374, with an
 * event queue capacity of 4096. It owns the MethodMap that AddRpcService fills.
 */
using System.Net;
using OBNELIN.MsgPack.Rpc.Serialization;

namespace OBNELIN.MsgPack.Rpc
{
    public sealed class RpcServerConfiguration : RpcConfiguration
    {
        public int EventQueueCapacity { get; set; } = 4096;
        internal MethodMap MethodMap { get; private set; }

        private int? _connectionLimit = 1;

        public RpcServerConfiguration()
            : base(new IPEndPoint(IPAddress.IPv6Any, 49374))
        {
            MethodMap = new MethodMap(this);
        }

        
        public int? ConnectionLimit
        {
            get { return _connectionLimit; }
            // Negative values and null are stored as null, so -5 becomes null, while 0 and
            // positive values are kept. The limit starts at 1.
            set { _connectionLimit = (value != null && value >= 0) ? value : null; }
        }
    }
}
