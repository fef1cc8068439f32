/*
 * Runs a TCP server. Start builds a listener under a lock and launches a background thread that
 * accepts clients, sets their buffer sizes and hands each socket, with this transport, to a new
 * ClientConnection. Stop clears the running flag, stops the listener, waits up to two seconds for
 * the thread and disposes every tracked connection. RaiseClientEvent only queues events;
 * ProcessClientEvent sends one to all connections. Dispose stops the server before disposing the
 * queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using System.Threading;

using NLog;

namespace OBNELIN.MsgPack.Rpc.Communication
{
    internal sealed class ServerTransport : Transport, IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private TcpListener _listener;
        private Thread _listenerThread;

        internal RpcServerConfiguration Config { get; private set; }

        /// <summary>
        /// Used as a concurrent set: only the keys are read, by Stop and ProcessClientEvent.
        /// </summary>
        internal readonly ConcurrentDictionary<ClientConnection, object> Connections = new ConcurrentDictionary<ClientConnection, object>();
        /// <summary>
        /// A plain Dictionary, cleared together with Connections on each Start.
        /// </summary>
        internal readonly Dictionary<IPAddress, int> ConnectionPerIp = new Dictionary<IPAddress, int>();

        /// <summary>
        /// Serialises Start and Stop so the running check, listener creation and shutdown cannot
        /// interleave.
        /// </summary>
        private object _lock=new object();

        internal RemotePoint _activeClient;
        public override bool Connected => _active;
        internal Action<IPEndPoint> _onClientDisconnected;
        internal readonly EventQueue _eventQueue;

        internal ServerTransport(RpcServerConfiguration config)
        {
            Config = config;
            _eventQueue = new EventQueue(this,config.EventQueueCapacity);
        }

        public void Dispose()
        {
            Stop();

            _eventQueue.Dispose();
        }

        public override void Start()
        {
            lock(_lock)
            {
                if (_active)
                    throw new InvalidOperationException("Server is already running!");
                ConnectionPerIp.Clear();
                Connections.Clear();

                // A wildcard address of either family opens one IPv6 socket with IPv6Only turned
                // off, so IPv4 clients also connect, as mapped addresses.
                if (IPAddress.IPv6Any.Equals(Config.Address) || IPAddress.Any.Equals(Config.Address))
                {
                    _listener = new TcpListener(IPAddress.IPv6Any, Config.Port);
                    _listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                }
                else
                {
                    _listener = new TcpListener(Config.EndPoint);
                }

                // Set before the thread is launched so the accept loop runs.
                _active = true;
            }

            _listenerThread = new Thread(listen);
            _listenerThread.Name = "ServerTransport Listen";
            _listenerThread.Priority = ThreadPriority.BelowNormal;
            _listenerThread.Start();
        }

        private void listen()
        {
            _listener.Start();

            _log.Info("Listening for connections on {0}:{1}.",Config.Address,Config.Port);

            using (_listener.Server)
            {
                try
                {
                    while (_active)
                    {
                        IPEndPoint remoteEndpoint = null;
                        try
                        {
                            // Blocks until a client connects; Stop's call to the listener's Stop
                            // makes this throw, ending the wait.
                            var client = _listener.AcceptTcpClient();
                            remoteEndpoint = (IPEndPoint)client.Client.RemoteEndPoint;
                            client.SendBufferSize = Config.BufferSize;
                            client.ReceiveBufferSize = Config.BufferSize;
                            client.NoDelay = false;

                            new ClientConnection(client, this);
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged only if a client was already accepted and the
                            // server is running; failed accepts, including the one caused by Stop,
                            // are swallowed and the loop rechecks _active.
                            if (_active && remoteEndpoint != null)
                                _log.Error(ex, "Connection to {0}:{1} could not be established.", remoteEndpoint.Address, remoteEndpoint.Port);
                        }
                    }
                }
                finally
                {
                    // Shutdown and Disconnect failures are ignored only while stopping; otherwise
                    // they escape the listener thread.
                    try
                    {
                        _listener.Server.Shutdown(SocketShutdown.Both);
                    }
                    catch when (!_active)
                    {

                    }

                    try
                    {
                        _listener.Server.Disconnect(false);
                    }
                    catch when (!_active)
                    {

                    }
                }
            }

            _listener = null;
        }

        public override void Stop()
        {
            lock (_lock)
            {
                _active = false;
         
                _listener?.Stop();

                if (_listenerThread != null)
                {
                    try
                    {
                        // Waits at most 2000 ms, logging rather than throwing if the thread is
                        // still running.
                        if (!_listenerThread.Join(2000))
                            _log.Error("_listenerThread did not stop within 2 seconds.");                       
                    }
                    finally
                    {
                        _listenerThread = null;
                    }
                }

                // Keys returns a snapshot, so changes to Connections during disposal do not break
                // the loop.
                foreach (var connection in Connections.Keys)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns once queued; the event reaches clients only when ProcessClientEvent runs.
        /// </summary>
        internal void RaiseClientEvent(RpcEventArgs args)
        {
            _eventQueue.Enqueue(args);
        }

        internal void ProcessClientEvent(RpcEventArgs args)
        {
            _log.Trace(args);
            foreach (var connection in Connections.Keys)
            {
                connection.onClientEventOccurred(args);
            }
        }
    }

    /// <summary>
    /// Holds the running flag that Start, Stop and the accept loop share.
    /// </summary>
    internal abstract class Transport : ITransport
    {
        protected bool _active;
        public abstract bool Connected
        {
            get;
        }

        public abstract void Start();

        public abstract void Stop();
    }
}
