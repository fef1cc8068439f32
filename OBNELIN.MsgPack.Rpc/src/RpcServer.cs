/*
 * Public server facade over ServerTransport. Start, Stop and Dispose share _lock and pulse it, so
 * threads blocked in WaitForEnd wake when the server stops or is disposed. AddRpcService rejects
 * value, abstract, array, enum and generic types. addDispatcher then requires
 * MsgPackRpcServiceContractAttribute and passes its ExtendedAccess flag, together with this
 * server, to the configuration's MethodMap, which creates the service instance and maps its marked
 * methods. RaiseClientEvent forwards events only while the server is active.
 */
using System;
using System.Net;
using System.Threading;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.MsgPack.Rpc.Communication;
using MsgPack.Serialization;

namespace OBNELIN.MsgPack.Rpc
{
    public sealed class RpcServer : Rpc, IDisposable
    {
        private readonly ServerTransport _serverTransport;

        /// <summary>
        /// Stored on the transport itself. The getter tolerates a missing transport, but the setter
        /// does not.
        /// </summary>
        public Action<IPEndPoint> OnClientDisconnected
        {
            get { return _serverTransport?._onClientDisconnected; }
            set { _serverTransport._onClientDisconnected = value; }
        }

        #region --- Construction/Destruction ---

        private readonly object _lock = new object();
        public RpcServer(RpcServerConfiguration config)
            : base (config)
        {
            _serverTransport = new ServerTransport(config);
        }

        #endregion --- Construction/Destruction ---

        #region --- Start/Stop ---

        public override void Dispose()
        {
            lock (_lock)
            {
                _serverTransport.Dispose();
                _active = false;
                // Wakes every thread waiting in WaitForEnd.
                Monitor.PulseAll(_lock);
            }
        }

        public override void Start()
        {
            lock (_lock)
            {
                if (_active)
                    throw new InvalidOperationException("Server is already running!");
                _serverTransport.Start();
                _active = true;
            }
        }

        public override void Stop()
        {
            lock (_lock)
            {
                if (_active)
                {
                    _serverTransport.Stop();
                    _active = false;
                }
                // This pulses even when the server was not active.
                Monitor.PulseAll(_lock);
            }
        }

        public void WaitForEnd()
        {
            try
            {
                lock (_lock)
                {
                    // The wait happens only while the server is running. Monitor.Wait releases
                    // _lock while blocked, so Stop or Dispose can take the lock and pulse. Any
                    // exception, such as a thread interruption, is swallowed and treated as the
                    // end.
                    if (_active)
                        Monitor.Wait(_lock);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion --- Start/Stop ---

        public override RemotePoint GetRemotePoint()
        {
            // Returns the transport's _activeClient field as the remote point.
            return _serverTransport._activeClient;
        }

        public void RaiseClientEvent(RpcEventArgs args)
        {
            // Events raised while the server is not active are dropped silently.
            if (_active)
            {
                _serverTransport.RaiseClientEvent(args);
            }
        }

        #region --- Service methods ---

        public void AddRpcService(Type service, SerializationContext sc)
        {
            if (service == null ||
                service.IsValueType ||
                service.IsAbstract ||
                service.IsArray ||
                service.IsEnum ||
                service.IsGenericType)
                throw new NotSupportedException("This type is not supported");
            addDispatcher(service, sc);
        }

        private void addDispatcher(Type dispatcher, SerializationContext sc)
        {
            bool extendedAccess;
            if (!findAttribute(dispatcher, typeof(MsgPackRpcServiceContractAttribute), out extendedAccess))
                throw new ArgumentException(string.Format("Service type '{0}' does not have service contract.", dispatcher.AssemblyQualifiedName), "serviceType");
            ((RpcServerConfiguration)Config).MethodMap.AddToMethodMap(dispatcher, extendedAccess, this, sc);
        }

        private bool findAttribute(Type t, Type attribute, out bool extendedAccess)
        {
            // Inherited attributes are included, so a contract declared on a base class counts.
            // The match is on the exact attribute type.
            foreach (var att in t.GetCustomAttributes(true))
            {
                if (att.GetType() == typeof(MsgPackRpcServiceContractAttribute))
                {
                    var typeAttribute = (MsgPackRpcServiceContractAttribute)att;
                    extendedAccess = typeAttribute.ExtendedAccess;
                    return true;
                }
            }
            extendedAccess = false;
            return false;
        }
        #endregion --- Service methods ---

    }
}
