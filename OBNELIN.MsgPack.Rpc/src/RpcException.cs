/*
 * General RPC exception. Its ToString puts "RpcException!" directly in front of the base exception
 * text, with no separator.
 */
using System;
using System.Text;

namespace OBNELIN.MsgPack.Rpc
{
    public class RpcException : Exception
    {
        public RpcException()
            : base()
        {
        }

        public RpcException(string message)
            : base(message)
        {
        }

        public RpcException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("RpcException!");
            sb.Append(base.ToString());
            return sb.ToString();
        }
    }
}
