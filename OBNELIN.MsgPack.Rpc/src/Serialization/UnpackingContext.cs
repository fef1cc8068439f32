/*
 * Mutable per-packet state passed through Dispatcher's steps: the input packet, the next step, the
 * decoded method name and argument count, and the response. Clear disposes the input packet (a
 * using block accepts null) and resets every field so the context can be reused. Result is only
 * unreferenced, not disposed.
 */
using System;

namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal sealed class UnpackingContext
    {
        internal Func<UnpackingContext, bool> NextProcess;
        internal InputPacket Message;
        internal OutputPacket Result;
        internal string MethodName;
        internal uint ArgumentsCount;

        internal void Clear()
        {
            using (Message)
            { }
            Message = null;
            Result = null;
            MethodName = null;
            ArgumentsCount = 0;
            NextProcess = null;
        }
    }
}
