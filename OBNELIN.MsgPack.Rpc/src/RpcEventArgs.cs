/*
 * Base event payload. It carries an ID, which is -1 when none is given, and packs itself as a
 * one-element MessagePack array holding only that ID. Because PackToMessage is virtual, a subclass
 * can write a different array.
 */
using System;
using MsgPack;

namespace OBNELIN.MsgPack.Rpc
{
    public class RpcEventArgs : EventArgs, IPackable
    {
        public int EventID { get; }

        public RpcEventArgs(int eventId)
        {
            EventID = eventId;
        }

        public RpcEventArgs()
            : this(-1)
        {
        }

        public override string ToString()
        {
            return $"Event: {EventID}";
        }

        public virtual void PackToMessage(Packer packer, PackingOptions options)
        {
            packer.PackArrayHeader(1);
            packer.Pack(EventID);
        }
    }
}
