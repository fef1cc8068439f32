/*
 * Abstract base for RpcClient and RpcServer. It holds the configuration and rejects a null one at
 * construction. Start, Stop, Dispose and remote-point lookup are left to subclasses, which record
 * their running state in _active.
 */
using System;
using System.Net.Sockets;
using OBNELIN.MsgPack.Rpc.Communication;
using NLog;

namespace OBNELIN.MsgPack.Rpc
{
    public abstract class Rpc : IRpc
    {
        public IRpcConfiguration Config { get; private set; }

        IRpcConfiguration IRpc.Config { get { return Config; } }

        /// <summary>
        /// Set to true by a subclass's Start and to false by its Stop or Dispose. Subclasses check
        /// it to refuse a second Start.
        /// </summary>
        protected bool _active;

        #region --- Construction/Destruction ---

        protected Rpc(IRpcConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("No RpcConfiguration supplied!");
            }
            this.Config = config;
        }

        #endregion --- Construction/Destruction ---
        #region --- IRpc interface ---
        public abstract void Dispose();
        public abstract void Start();
        public abstract void Stop();
        public abstract RemotePoint GetRemotePoint();
        #endregion --- IRpc interface ---
    }
}
