/*
 * Keeps one TCP connection to the configured server and matches responses to requests by message
 * ID. Start connects under _lock, clears old responses and starts a receiver thread bound to that
 * connection. The receiver hands each notification to the configured callback at once. It stores
 * each response in _received and pulses that dictionary's monitor. Read waits on the same monitor
 * until its ID appears, the connection drops or the deadline passes. Stop clears _active, disposes
 * the connection and wakes all waiters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using NLog;
using OBNELIN.MsgPack.Rpc.Serialization;


namespace OBNELIN.MsgPack.Rpc.Communication
{
    /// <summary>
    /// Client side: one receiver thread delivers notifications to a callback at once and stores
    /// responses by message ID for Read.
    /// </summary>
    internal sealed class ClientTransport : Transport
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private readonly RpcClientConfiguration _config;
        /// <summary>
        /// Replaced on every Start; each receiver thread keeps its own instance, so this field
        /// always names only the newest connection.
        /// </summary>
        private RemoteCommunication _connection;

        /// <summary>
        /// _active is cleared by Stop and by the receiver of the current connection when it ends,
        /// so Connected can turn false before the socket itself reports it.
        /// </summary>
        public override bool Connected => _active && _connection != null && _connection.Connected;

        /// <summary>
        /// Entries are removed when Read collects them, so each response is handed out at most
        /// once.
        /// </summary>
        private readonly Dictionary<uint, InputPacket> _received = new Dictionary<uint, InputPacket>();
        /// <summary>
        /// Guards Start, Stop and the receiver's final update of _active, so swapping the
        /// connection and clearing the flag do not interleave.
        /// </summary>
        private object _lock = new object();

        internal ClientTransport(RpcClientConfiguration config)
        {
            _config = config;
        }

        public override void Start()
        {
            RemoteCommunication connection;
            lock (_lock)
            {
                TcpClient client;
                try
                {
                    // Any configured family other than IPv6 falls back to IPv4.
                    client = new TcpClient(_config.AddressFamily == AddressFamily.InterNetworkV6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
                    // Socket buffers are sized to hold a full payload plus the six-byte header.
                    client.SendBufferSize = _config.BufferSize + Serialization.Packet.FullHeaderLen;
                    client.ReceiveBufferSize = _config.BufferSize + Serialization.Packet.FullHeaderLen;
                    client.Connect(_config.EndPoint);
                }
                catch (SocketException e)
                {
                    _log.Error(e, "Connection failed: {0}:{1}", _config.Address, _config.Port);
                    // After a failed connect, _active and _connection keep their earlier values.
                    throw;
                }

                // Set only after Connect succeeded.
                _active = true;

                // Nagle stays on; Write below sends without flushing, so small requests may be
                // batched.
                client.NoDelay = false;
                // Drops responses left from an earlier connection so stale message IDs cannot be
                // matched.
                _received.Clear();
                // The constant-size flag keeps its default of false, so the receive buffer may
                // grow for large responses and shrinks back on the next Read.
                connection = _connection = new RemoteCommunication(client, _config.BufferSize);
            }

            // The lambda captures the local rather than the field, so the thread keeps serving the
            // connection it was started for even after a later Start.
            new Thread(() => receiver(connection))
            {
                Name = "Client Transport Receiver for " + _config.Address + ":" + _config.Port + ".",
                Priority = ThreadPriority.Normal
            }.Start();
        }

        private void receiver(RemoteCommunication c)
        {
            try
            {
                _log.Info("Connection opened: {0}:{1}", _config.Address, _config.Port);

                // Disposing c when the loop ends closes the socket and returns the receive buffer
                // to the pool.
                using (c)
                {
                    // _active is checked only between packets; a Read already blocked returns only
                    // when data arrives or the socket fails.
                    while (_active)
                    {
                        // The size includes the six-byte header.
                        int size = c.Read();

                        // Content is notification
                        if ((c.ReceiveBuffer.Buffer[1] & (byte)PacketType.Notification) != 0)
                        {
                            // Priority is raised while the event callback runs and restored in
                            // finally.
                            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                            try
                            {
                                using (InputPacket packet = InputPacket.Create(c.ReceiveBuffer.Buffer, 0, size))
                                {
                                    // The notification body must start with an array header; after
                                    // it come the event ID (or error) and then the arguments.
                                    if (packet.Message.Read() && packet.Message.IsArrayHeader)
                                    {
                                        // An error notification carries a remote exception where a
                                        // normal one carries the integer event ID.
                                        RpcClientEvent args = packet.IsError
                                            ? new RpcClientEvent(RpcRemoteException.UnpackFromMessage(packet.Message))
                                            : new RpcClientEvent(readInt(packet));

                                        // Every remaining MsgPack value becomes one argument, in
                                        // order.
                                        while (packet.Message.Read())
                                        {
                                            args.Args.Add(packet.Message.LastReadData);
                                        }

                                        if (_config.NotificationEvent != null)
                                        {
                                            // The callback runs on the receiver thread, so no
                                            // further packets are read until it returns, and a
                                            // slow callback delays responses that Read is waiting
                                            // for.
                                            _config.NotificationEvent(args);
                                        }
                                        else
                                        {
                                            _log.Warn("Received notification but no callback registered.");
                                        }
                                    }
                                    else
                                    {
                                        _log.Error("Received invalid notification message!");
                                    }
                                }
                            }
                            finally
                            {
                                Thread.CurrentThread.Priority = ThreadPriority.Normal;
                            }
                        }
                        else
                        {
                            // Responses are copied out because the shared receive buffer is
                            // overwritten by the next Read.
                            byte[] received = new byte[size];
                            Buffer.BlockCopy(c.ReceiveBuffer.Buffer, 0, received, 0, size);

                            // The cast throws if the packet carries no message ID; the general
                            // catch below then ends the receiver.
                            InputPacket p = InputPacket.Create(received, 0, received.Length);
                            lock (_received)
                            {
                                // A later response with the same ID replaces one that was never
                                // collected.
                                _received[(uint)p.MessageID] = p;
                                // Wakes every waiting Read; each one checks for its own ID and
                                // waits again if the ID is not there.
                                Monitor.PulseAll(_received);
                            }
                        }
                    }
                }
                _log.Info("Connection closed: {0}:{1}", _config.Address, _config.Port);
            }
            // The following catches silently handle connection reset from the remote client to provide a clean disconnect
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.ConnectionAborted)
            {
                _log.Info("Connection closed: {0}:{1}, due to {2}", _config.Address, _config.Port, e.SocketErrorCode);
            }
            catch (SocketException e)
            {
                _log.Error(e, "Connection closed: {0}:{1}", _config.Address, _config.Port);
            }
            catch (IOException e)
            {
                if (e.InnerException is SocketException socketEx && socketEx.SocketErrorCode == SocketError.Interrupted)
                {
                    _log.Info("Connection closed: {0}:{1}, due to SocketError.Interrupted", _config.Address, _config.Port);
                }
                else
                {
                    _log.Error(e, "Connection closed: {0}:{1}", _config.Address, _config.Port);
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Connection closed: {0}:{1}", _config.Address, _config.Port);
            }
            finally
            {
                // Wakes all waiting Read calls so they see the disconnect and throw instead of
                // waiting for the full timeout.
                lock (_lock)
                {
                    // A receiver of a replaced connection leaves _active alone, so it cannot mark
                    // a newer connection as closed.
                    if (ReferenceEquals(c, _connection))
                    {
                        _active = false;
                    }
                }
                lock (_received)
                {
                    Monitor.PulseAll(_received);
                }
            }
        }

        /// <summary>
        /// If the value is not an Int32, this throws SerializationException, which leaves the
        /// receiver loop through the general catch and ends the connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int readInt(InputPacket packet)
        {
            int result;
            if (!packet.Message.ReadInt32(out result))
            {
                System.Diagnostics.StackFrame sf = new System.Diagnostics.StackFrame(0);
                var currentMethod = sf.GetMethod();
                var type = currentMethod.DeclaringType;
                var method = currentMethod.Name;
                throw new SerializationException($"Unable to deserialize {type}. Read in {method} to deserialize one member was not possible");
            }

            return result;
        }

        /// <summary>
        /// Blocks until the response for id arrives. Throws SocketException when disconnected and
        /// TimeoutException once the deadline passes.
        /// </summary>
        internal InputPacket Read(uint id, TimeSpan timeout)
        {
            throwIfNotConnected();
            // A copy kept for the timeout message, since timeout is lowered on each pass.
            TimeSpan originalTimeout = new TimeSpan(timeout.Ticks);

            DateTime startTime = DateTime.Now;
            DateTime endTime = startTime.Add(timeout);

            // Example: with a 1000 ms timeout and a wake-up for another ID after 300 ms, timeout
            // becomes about 700 ms and the loop waits again. Once the time is used up, the loop
            // exits to the final check.
            do
            {
                lock (_received)
                {
                    if (_received.ContainsKey(id))
                    {
                        return getReceived(id);
                    }
                    // The receiver clears _active before it pulses. Checking here under the lock
                    // means a disconnect is either seen now or its pulse ends the Wait below.
                    throwIfNotConnected();
                    // PulseAll also wakes this call for responses with other IDs, so the loop
                    // recomputes the remaining time against the fixed endTime.
                    Monitor.Wait(_received, timeout);
                    if (_received.ContainsKey(id))
                    {
                        return getReceived(id);
                    }
                    throwIfNotConnected();
                }

                startTime = DateTime.Now;
                timeout = endTime - startTime;
            } while (timeout > TimeSpan.Zero);

            // Final check for a response that arrived right at the deadline.
            lock (_received)
            {
                if (_received.ContainsKey(id))
                {
                    return getReceived(id);
                }
            }

            throw new TimeoutException($"Response was not received within the given timeout ({originalTimeout.TotalMilliseconds} ms).");
        }

        /// <summary>
        /// The caller must hold the _received lock.
        /// </summary>
        private InputPacket getReceived(uint id)
        {
            InputPacket result = _received[id];
            _received.Remove(id);
            return result;
        }

        /// <summary>
        /// The connection's send lock keeps this packet from interleaving with other writes; this
        /// method throws SocketException when not connected.
        /// </summary>
        internal void Write(MemoryStream stream)
        {
            throwIfNotConnected();
            _connection.Write(stream);
        }

        /// <summary>
        /// The connection is disposed before waiters are pulsed, so woken Read calls see Connected
        /// as false and throw. All exceptions are swallowed.
        /// </summary>
        public override void Stop()
        {
            try
            {
                lock (_lock)
                {
                    _active = false;
                    // A using statement tolerates null, so calling Stop before any Start only
                    // clears _active and pulses.
                    using (_connection)
                    {
                        // Only for using statement
                    }

                    lock (_received)
                    {
                        Monitor.PulseAll(_received);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void throwIfNotConnected()
        {
            if (!Connected)
            {
                // The same ConnectionAborted code is used whether Stop, a read failure or a closed
                // socket caused the disconnect.
                throw new SocketException((int)SocketError.ConnectionAborted);
            }
        }

        /// <summary>
        /// Returns null only before the first Start; after Stop it still returns the point of the
        /// disposed connection.
        /// </summary>
        internal RemotePoint GetRemotePoint()
        {
            if (_connection == null)
            {
                return null;
            }
            else
            {
                return _connection._client;
            }
        }
    }
}
