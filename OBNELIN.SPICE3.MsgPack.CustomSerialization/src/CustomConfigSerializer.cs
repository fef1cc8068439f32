/*
 * Base for config serializers that choose a wire layout by version. The version is the one the
 * connected remote client supports when the RPC link reports one, and otherwise the version stored
 * in the config.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.MsgPack.Rpc.Communication;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public abstract class CustomConfigSerializer<T> : CustomSerializer<T> where T : ConfigBase, new()
    {
        /// <summary>
        /// May be null, in which case the version always comes from the config instance.
        /// </summary>
        protected Rpc Rpc { get; }

        protected CustomConfigSerializer(SerializationContext serializationContext, Rpc rpc) : base(serializationContext)
        {
            Rpc = rpc;
        }

        protected CustomConfigSerializer(SerializationContext serializationContext, PackerCompatibilityOptions packerCompatibilityOptions, Rpc rpc) : base(serializationContext, packerCompatibilityOptions)
        {
            Rpc = rpc;
        }

        protected int GetSupportedConfigVersion(T config)
        {
            if (Rpc != null)
            {
                RemotePoint remotePoint = Rpc.GetRemotePoint();
                if (remotePoint != null && remotePoint.ClientInfo != null)
                {
                    // The client info is cast to System.Version; another runtime
                    // type throws InvalidCastException.
                    return SupportedConfigVersion.GetSupportedConfigVersion<T>((System.Version)remotePoint.ClientInfo);
                }
            }
            // Reached when there is no Rpc, no remote point or no client info.
            return config.ConfigVersion;
        }

        protected int GetSupportedConfigVersion()
        {
            // Relies on the new() constraint; the fresh instance supplies its default
            // ConfigVersion as the fallback.
            var instance = new T();
            return GetSupportedConfigVersion(instance);
        }
    }
}
