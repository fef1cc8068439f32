/*
 * Contract for transports that start, stop and report connection state.
 */
namespace OBNELIN.MsgPack.Rpc.Communication
{
    internal interface ITransport
    {
        bool Connected { get;  }

        void Start();

        void Stop();
    }
}
