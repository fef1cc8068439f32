using System;

namespace OBNELIN.MsgPack.Rpc.Serialization
{
    // we enable this on a class or an interface
    // to filter out only correct methods from the class
    // and to enable service name
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public sealed class MsgPackRpcServiceContractAttribute : Attribute
    {
        /// <summary>
        /// Allowed once per class or interface, and inherited by derived types.
        /// </summary>
        public MsgPackRpcServiceContractAttribute()
        {
        }

        public string Name { get; set; }

        public int Version { get; set; }

        public bool ExtendedAccess { get; set; }
    }
}
