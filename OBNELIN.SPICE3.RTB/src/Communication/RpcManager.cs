using System.Linq;
using System.Net;

using MsgPack;
using MsgPack.Serialization;

using OBNELIN.MsgPack.Rpc;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.MsgPack.CustomSerialization;

namespace OBNELIN.SPICE3.RTB.Communication
{
    /// <summary>
    /// Builds the RPC server on the command line's port and connection limit, with the wire formats
    /// the client library uses, and registers every service contract of this assembly.
    /// </summary>
    internal sealed class RpcManager
    {
        internal RpcServer server { get; }

        internal RpcManager()
        {
            var context = new SerializationContext(PackerCompatibilityOptions.None);
            context.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByUnderlyingValue;
            context.DefaultDateTimeConversionMethod = DateTimeConversionMethod.Native;

            server = new RpcServer(new RpcServerConfiguration
            {
                EndPoint = new IPEndPoint(IPAddress.IPv6Any, Program.CmdLineOptions.PortNumber),
                ConnectionLimit = Program.CmdLineOptions.ConnectionLimit,
            });
            // Serializers are registered before the services, whose methods resolve them.
            SerializerRegistration.RegisterAll(context, server);
            context.Serializers.Register(new CustomCommandListSerializer(context));
            context.Serializers.Register(new CustomSpice3CommandListSerializer(context));

            foreach (var dispatcher in typeof(RpcManager).Assembly.GetTypes()
                         .Where(t => t.IsDefined(typeof(MsgPackRpcServiceContractAttribute), false)))
            {
                server.AddRpcService(dispatcher, context);
            }
        }

        internal void Run()
        {
            server.Start();
        }
    }
}
