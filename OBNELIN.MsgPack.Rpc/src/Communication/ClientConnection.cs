/*
 * Serves one accepted TCP client on its own thread. The constructor wraps the socket in a
 * RemoteCommunication with a fixed-size receive buffer and starts the receive loop. The loop
 * registers the connection in the transport's per-IP counters and connection set. It then
 * repeatedly reads a framed packet, hands it to a Dispatcher, and writes back the result once
 * current events are sent. Events reach the same client through onClientEventOccurred, which
 * writes to the same RemoteCommunication. When the loop ends, the counters are unwound, the
 * disconnect callback fires and the socket is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MsgPack;
using NLog;
using OBNELIN.MsgPack.Rpc.Serialization;


namespace OBNELIN.MsgPack.Rpc.Communication
{
    /// <summary>
    /// Equality and hashing use only the remote address and port, so the transport's Connections
    /// dictionary identifies a connection by its remote endpoint.
    /// </summary>
    internal sealed class ClientConnection : IDisposable, IEquatable<ClientConnection>
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private readonly RemoteCommunication _communication;
        private readonly IPAddress _address;
        private readonly IPEndPoint _endPoint;
        private readonly int _port;
        private readonly ServerTransport _transport;
        public object Payload { get; set; }
        private readonly PackingOptions _options = new PackingOptions();

        internal ClientConnection(TcpClient client, ServerTransport transport)
        {
            _endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            _address = _endPoint.Address;
            _port = ((IPEndPoint)client.Client.RemoteEndPoint).Port;
            _transport = transport;
            // Passing true fixes the receive buffer at BufferSize, so a larger incoming packet is
            // refused instead of growing the buffer.
            _communication = new RemoteCommunication(client, transport.Config.BufferSize, true);

            // Each client gets a dedicated receiver thread, so the constructor returns at once and
            // all reads for this client happen on that thread.
            new Thread(run)
            {
                Name = "Client Connection Receiver for " + client.Client.RemoteEndPoint + ".",
                Priority = ThreadPriority.Normal
            }.Start();
        }

        private void run()
        {
            try
            {
                //Check connection limit
                lock (_transport.ConnectionPerIp)
                {
                    // ConnectionLimit caps the number of distinct IP addresses, not connections:
                    // an address already counted is always accepted and only incremented. With
                    // limit 2 and addresses A and B present, a second connection from A gets count
                    // 2, while a first one from C is rejected.
                    if (_transport.ConnectionPerIp.ContainsKey(_endPoint.Address))
                    {
                        _transport.ConnectionPerIp[_endPoint.Address]++;
                    }
                    else if (_transport.Config.ConnectionLimit == null || _transport.ConnectionPerIp.Count < _transport.Config.ConnectionLimit)
                    {
                        _transport.ConnectionPerIp.Add(_endPoint.Address, 1);
                    }
                    else
                    {
                        _log.Warn("Connection from {0}:{1} rejected, because connection limit of {2} connections from different IP-adresses has been reached.", _endPoint.Address, _endPoint.Port, _transport.Config.ConnectionLimit);
                        // Returning here skips the inner finally, so the per-IP count and
                        // Connections are left untouched, but the outer finally still disposes the
                        // socket.
                        return;
                    }
                }

                //Add connection root
                if (!_transport.Connections.TryAdd(this, null))
                {
                    // TryAdd fails only if an equal connection, with the same address and port, is
                    // already in the set.
                    throw new InvalidProgramException();
                }
                try
                {
                    Dispatcher dispatcher = new Dispatcher(_transport.Config.MethodMap, this);
                    UnpackingContext context = new UnpackingContext();

                    _log.Info("Opened: {0}:{1}", _address, _port);

                    // Connected turns false once the communication is disposed or the TcpClient
                    // reports closed; each iteration handles one request and its answer.
                    while (_communication.Connected)
                    {
                        try
                        {
                            try
                            {
                                // The context is reused across iterations, so it is cleared before
                                // each read to drop the previous message and result.
                                context.Clear();
                                int size = _communication.Read();
                                context.Message = InputPacket.Create(_communication.ReceiveBuffer.Buffer, 0, size);
                                if (!dispatcher.Unpack(context))
                                {
                                    throw new RpcException("Unable to de-serialize message. Dispatching failed!");
                                }
                            }
                            catch (Exception e) when (!(e is SocketException))
                            {
                                // Socket errors skip this handler and end the loop in the outer
                                // catch; any other error becomes an error response if the request
                                // got as far as an InputPacket.
                                _log.Error(e, "Unexpected error while processing input packet!");

                                // Once the communication is disposed no answer can be sent, so the
                                // exception goes on to the outer handler and ends the connection.
                                if (_communication.IsDisposed)
                                {
                                    throw;
                                }

                                if (context.Message != null)
                                {
                                    context.Result = OutputPacket.CreateResponse(context.Message, e);
                                }
                            }

                            // Result stays null when no message was built or the dispatcher
                            // produced nothing; with nothing to answer, the loop ends.
                            if (context.Result == null)
                            {
                                _log.Error("Connection result unexpectedly empty! Got the connection lost?");
                                break;
                            }

                            // Wait until all events which used this connection currently were sent to the client
                            // Done to ensure that the corresponding response is sent AFTER all current Events!
                            _transport._eventQueue.WaitUntilAllCurrentEventsAreSent();

                            // Close writes the body length into the header and returns the
                            // underlying MemoryStream rewound to its start.
                            _communication.Write((MemoryStream)context.Result.Close(), true);
                        }
                        finally
                        {
                            // The result packet goes back to the pool on every path, including
                            // when Write throws.
                            context.Result?.Release();
                        }
                    }
                    return;
                }
                catch (SocketException e)
                {
                    // Resets and disconnects are treated as ordinary closes and not logged; other
                    // socket errors are logged at trace level only.
                    if (e.SocketErrorCode != SocketError.ConnectionReset && e.SocketErrorCode != SocketError.Disconnecting)
                    {
                        _log.Trace(e);
                    }
                    return;
                }
                catch (Exception e)
                {
                    _log.Error(e, "Unexpected connection error!");
                    return;
                }
                finally
                {
                    _log.Info("Closed: {0}:{1}", _address, _port);
                    //Remove connection root
                    if (!_transport.Connections.TryRemove(this, out object ignore))
                    {
                        _log.Error("Unable to remove connection from list!");
                    }
                    //Check connection limit
                    lock (_transport.ConnectionPerIp)
                    {
                        if (_transport.ConnectionPerIp.ContainsKey(_address))
                        {
                            // The entry is removed when its count reaches zero, so that address no
                            // longer uses one of the ConnectionLimit slots.
                            if (--_transport.ConnectionPerIp[_address] < 1)
                            {
                                _transport.ConnectionPerIp.Remove(_address);
                            }
                        }
                        else
                        {
                            _log.Warn("Unable to find ip in list!");
                        }
                    }

                    if (_transport._onClientDisconnected != null)
                    {
                        _transport._onClientDisconnected(_endPoint);
                    }
                }
            }
            finally
            {
                // This runs on the rejection path too, so a rejected client's socket is also
                // closed.
                Dispose();
            }
        }

        internal void SetActive()
        {
            // Stores this client's RemotePoint as the transport's active client; SetInActive
            // clears it no matter which client was set.
            _transport._activeClient = _communication._client;
        }

        internal void SetInActive()
        {
            _transport._activeClient = null;
        }

        public void Dispose()
        {
            try
            {
                _communication.Dispose();
            }
            catch
            {
            }
        }

        internal void onClientEventOccurred(RpcEventArgs args)
        {
            // Failures while logging are swallowed so they cannot stop the event from being sent.
            try { _log.Debug("Dest={0}:{1}: {{ {2} }}", _address, _port, args); } catch { }

            try
            {
                // A negative EventID turns the notification into an error notification.
                OutputPacket packet = OutputPacket.CreateNotification(args.EventID < 0);
                args.PackToMessage(packet.Message, _options);

                if (_communication == null)
                {
                    _log.Debug("_communication == null. Event occurred only locally!");
                }
                else
                {
                    // If the socket is already closed the event is dropped for this client without
                    // raising an error.
                    if (_communication.Connected)
                    {
                        _communication.Write((MemoryStream)packet.Close(), true);
                    }
                    else
                    {
                        _log.Debug("Connection to remote host closed. Event occurred only locally!");
                    }
                }
                packet.Release();
            }
            catch (Exception e)
            {
                try
                {
                    _log.Error(e, "Unable to send event to {0}:{1} {{ {2} }}", _address, _port, args);
                }
                catch { }
            }
        }

        public bool Equals(ClientConnection other)
        {
            return _address.Equals(other._address) && _port == other._port;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(ClientConnection))
            {
                return false;
            }

            return Equals((ClientConnection)obj);
        }

        public override int GetHashCode()
        {
            // Combines the same two values Equals compares, with the port hash shifted left by 8
            // bits before the XOR.
            return _address.GetHashCode() ^ (_port.GetHashCode() << 8);
        }
    }
}
