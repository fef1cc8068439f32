/*
 * Carries an RPC event's type together with an integer ID and packs both as a two-element
 * MessagePack array, event ID first; the progress subclass fixes the type to Progress.
 */
using OBNELIN.MsgPack.Rpc;

using System;

namespace OBNELIN.SPICE3
{
	public class RpcSpice3EventArgs: RpcEventArgs
	{
		public    int    ID      { get; }

		public  override string ToString() => $"{{ Type: {((RpcEventType)EventID)} }}" +
												$"{{ ID: {ID} }}";

		public     RpcSpice3EventArgs(RpcEventType eventName, int id) : base((int)eventName)
		{
			ID = id;
		}

		public override void PackToMessage(global::MsgPack.Packer packer, global::MsgPack.PackingOptions options)
		{
			packer.PackArrayHeader(2);
			packer.Pack(EventID);
			packer.Pack(ID);
		}
	}

	public class RpcProgressEventArgs: RpcSpice3EventArgs
	{
		public RpcProgressEventArgs(int progressID): base(RpcEventType.Progress, progressID)
		{}
	}
}
