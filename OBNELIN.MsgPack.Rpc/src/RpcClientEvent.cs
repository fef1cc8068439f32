/*
 * Holds one client-side event: either an ID with its MessagePack arguments, or an error built from
 * an RpcRemoteException, which gives the ID -1 and an empty argument list. ToString renders
 * whichever form is present.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MsgPack;
using OBNELIN.MsgPack.Rpc.Communication;

namespace OBNELIN.MsgPack.Rpc
{
    public class RpcClientEvent
    {
        public int EventID { get; private set; }
        public List<MessagePackObject> Args { get; private set; }
        public Exception Error { get; private set; }

        public RpcClientEvent(int eventID)
        {
            EventID = eventID;
            Error = null;
            Args = new List<MessagePackObject>();
        }

        public RpcClientEvent(RpcRemoteException e)
            : this(-1)
        {
            Error = e;
        }

        public override string ToString()
        {
            if (Error != null)
            {
                StringBuilder message = new StringBuilder();
                // Walks the InnerException chain and joins the messages with arrows, for example
                // "outer failed --> socket closed".
                for (Exception e = Error; e != null; e = e.InnerException)
                {
                    if (message.Length > 0)
                    {
                        message.Append(" --> ");
                    }
                    message.Append(e.Message);
                }
                return string.Format("EventID={0} Error Message='{1}' StackTrace={2}", EventID, message, Error.StackTrace);
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                foreach (MessagePackObject arg in Args)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    // Each argument is quoted and comma-separated, for example ID 7 with 1 and
                    // "abc" gives "EventID=7 Args='1', 'abc'".
                    sb.AppendFormat("'{0}'", arg);
                }
                return string.Format("EventID={0} Args={1}", EventID, sb);
            }
        }
    }
}
