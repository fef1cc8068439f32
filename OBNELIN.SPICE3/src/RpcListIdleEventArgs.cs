/*
 * Event argument types for list state changes and errors, each passing an event type and a list ID
 * to RpcSpice3EventArgs. The error variant also carries an exception, writes it out with its whole
 * inner-exception chain in ToString, and packs it as an RpcRemoteException followed by the ID.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.SPICE3
{
    public class RpcListIdleEventArgs : RpcSpice3EventArgs
    {
        public RpcListIdleEventArgs(int listID) : base(RpcEventType.ListIdle, listID) { }
    }

    public class RpcListDoneEventArgs : RpcSpice3EventArgs
    {
        public RpcListDoneEventArgs(int listID) : base(RpcEventType.ListDone, listID) { }
    }

    public class RpcErrorEventArgs : RpcSpice3EventArgs
    {
        /// <summary>
        /// The Exception of the event
        /// </summary>
        public Exception Error { get; }

        /// <summary>
        /// Construct a RpcErrorEventArgs instance
        /// </summary>
        /// <param name="listID">The id of the list that caused the exception</param>
        /// <param name="error">The exception that occurred</param>
        public RpcErrorEventArgs(int listID, Exception error) : base(RpcEventType.ListError, listID)
        {
            Error = error;
        }

        /// <summary>
        /// Construct a RpcErrorEventArgs instance
        /// </summary>
        /// <param name="error">The exception that occurred</param>
        public RpcErrorEventArgs(Exception error) : base(RpcEventType.Exception, -1)
        {
            Error = error;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("{0} Error:", base.ToString());
            foreach (string line in toLocalError(Error))
            {
                sb.AppendFormat(" [ {0} ]", line);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Adds three entries per exception (type name, message and stack trace) and then recurses
        /// into InnerException, so an error with one inner exception gives six entries. StackTrace
        /// is null for an exception that was never thrown.
        /// </summary>
        public List<string> toLocalError(Exception e)
        {
            List<string> ret = new List<string>();
            ret.Add(e.GetType().AssemblyQualifiedName.ToString());
            ret.Add(e.Message);
            ret.Add(e.StackTrace);

            if (e.InnerException != null)
            {
                ret.AddRange(toLocalError(e.InnerException));
            }

            return ret;
        }

        public override void PackToMessage(global::MsgPack.Packer packer, global::MsgPack.PackingOptions options)
        {
            MsgPack.Rpc.RpcRemoteException ex = null;

            // An RpcRemoteException or a subclass of it is packed as it is; any other exception is
            // first wrapped in a new RpcRemoteException.
            if (Error.GetType() == typeof(MsgPack.Rpc.RpcRemoteException) || Error.GetType().IsSubclassOf(typeof(MsgPack.Rpc.RpcRemoteException)))
                ex = (MsgPack.Rpc.RpcRemoteException)Error;
            else
                ex = new MsgPack.Rpc.RpcRemoteException("Remote exception", Error);

            ex.PackToMessage(packer, options);
            // The list ID follows the exception payload, so a reader must unpack them in this
            // order.
            packer.Pack(ID);
        }
    }
}
