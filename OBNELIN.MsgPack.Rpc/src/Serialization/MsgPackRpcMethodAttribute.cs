using System;

namespace OBNELIN.MsgPack.Rpc.Serialization
{
    //to identify a method in a MsgPackRpc service contract class
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class MsgPackRpcMethodAttribute : Attribute
    {
        /// <summary>
        /// Marks a public instance method for registration by MethodMap. Overrides inherit the
        /// mark.
        /// </summary>
        public MsgPackRpcMethodAttribute()
        {
        }
    }
}
