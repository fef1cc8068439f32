using System;
using System.Linq;
using System.Threading.Tasks;
using OBNELIN.SPICE3.Driver;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using OBNELIN.SPICE3.TraceBuffer;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace OBNELIN.SPICE3.TraceBuffer
{
    public class TraceBufferServer : IDisposable
    {
        /// <summary>
        /// Port the Trace Buffer server is listening for commands.
        /// </summary>
        private readonly int _port;

        /// <summary>
        /// Thread used for TraceBuffer data streaming.
        /// </summary>
        private readonly Thread _traceSend;

        /// <summary>
        /// Trace device stream.
        /// </summary>
        private readonly NativeFileStream _Fd;

        /// <summary>
        /// Mutex for concurrent socket access.
        /// </summary>
        private readonly object _Lock = new object();

        /// <summary>
        /// Mutex for synchronized Data Send idle
        /// </summary>
        private readonly object _IdleLock = new object();

        /// <summary>
        /// Configuration with all control registers cleared.
        /// </summary>
        private readonly uint[] _cleanConfig = new uint[4];

        /// <summary>
        /// Client socket connection.
        /// </summary>
        private Socket _sock;

        /// <summary>
        /// Thread running flag.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Flag indicating that there is an active connection to serve.
        /// </summary>
        private bool _activeConnection;

        /// <summary>
        /// Flag indicating the sender thread should send data to the client.
        /// </summary>
        private bool _readEnabled;


        /// <summary>
        /// Flag indicating the sender thread is idle.
        /// </summary>
        private bool _idle;

        public TraceBufferServer(int port)
        {
            TraceBufferSysOperations.Instance.Init(Driver.Utils.HardwarePath("/sys/class/engine/engine"));
            TraceBufferSysOperations.Instance.ResetToDefaults();
            this._port = port;
            this._Fd = new NativeFileStream(Driver.Utils.HardwarePath("/dev/spice3/trace"), FileAccess.Read, 4096, false);
            this._running = true;

            // Start listener thread
            _ = Task.Factory.StartNew(listener, TaskCreationOptions.LongRunning);
            _traceSend = new Thread(traceSender);
            _traceSend.Start();
        }

        private async Task listener()
        {
            string remoteAddress = "";
            string remotePort = "";
            // Create and bind TCP Listener
            TcpListener _tcpListener = new TcpListener(new IPEndPoint(IPAddress.IPv6Any, _port));
            // Accept IPv4 connections as well (dual mode socket).
            _tcpListener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
            // reset on close sockets as we are in charge of socket state (otherwise it may go to TIME_WAIT after close)
            _tcpListener.Server.LingerState = new LingerOption(false, 0);
            // Start listening
            _tcpListener.Start(10);
            Console.WriteLine($"Listening for connections on {_tcpListener.LocalEndpoint}.");
            Task<Socket> listenTask = null;
            try
            {
                // Wait for connected client
                while (_running)
                {
                    CancellationTokenSource refusalCts = new CancellationTokenSource();
                    try
                    {
                        Socket socket;
                        // Accept a new connection, closing stale half-open backlog connections
                        while (true)
                        {
                            if (listenTask == null)
                                listenTask = _tcpListener.AcceptSocketAsync();
                            socket = await listenTask.ConfigureAwait(false);
                            listenTask = null; // clear
                            if (!_tcpListener.Pending())
                                break;
                            Console.WriteLine("Closing stale half-open backlog connection.");
                            cleanup(ref socket);
                        }

                        //Process the new connection
                        lock (_Lock)
                        {
                            _sock = socket;
                            _sock.ReceiveTimeout = 500; // receive thread activation delay

                            _activeConnection = true;
                            _readEnabled = false;
                            IPEndPoint remoteEndPoint = (IPEndPoint)_sock.RemoteEndPoint;
                            remoteAddress = remoteEndPoint?.Address.ToString();
                            remotePort = remoteEndPoint?.Port.ToString();
                            Console.WriteLine($"New connection from {remoteEndPoint}");
                            Monitor.Pulse(_Lock);
                        }

                        byte[] msg = new byte[19];

                        // Refuse further connections while this one is active
                        _ = Task.Run(async () =>
                        {
                            Task cancelTask = Task.Delay(Timeout.Infinite, refusalCts.Token);
                            while (!refusalCts.IsCancellationRequested)
                            {
                                try
                                {
                                    listenTask = _tcpListener.AcceptSocketAsync();
                                    if (listenTask == await Task.WhenAny(listenTask, cancelTask).ConfigureAwait(false))
                                    {
                                        // Delay the refusal by 125 ms, the current connection may be closing
                                        await Task.Delay(125);
                                        if (refusalCts.IsCancellationRequested)
                                            break;
                                        Console.WriteLine("Existing connection is still active. Closing incoming connection.");
                                        Socket sock = await listenTask;
                                        listenTask = null;
                                        cleanup(ref sock);
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                    break;
                                }
                            }
                        });

                        // Enter main loop
                        while (_activeConnection && _running)
                        {
                            try
                            {
                                int read;
                                if ((read = _sock.Receive(msg, SocketFlags.None)) == 0) // wait forever for a command
                                    break;
                                if (read == msg.Length && msg[0] == 77)
                                {
                                    switch ((TraceCommandCode)msg[1])
                                    {
                                        case TraceCommandCode.TraceStop:
                                            _readEnabled = false; // signal the sender to enter a safe state
                                            // wait for sender to become idle, acknowledging stop request
                                            lock (_IdleLock)
                                            {
                                                if (!_idle)
                                                    if (!Monitor.Wait(_IdleLock, 1000))
                                                    {
                                                        // could not get the sender to become idle in time
                                                        // close it by force
                                                        forceIdle();
                                                        if (!Monitor.Wait(_IdleLock, 200))
                                                            Console.WriteLine("WARNING: Failed waiting for sender to be idle!");
                                                    }
                                            }
                                            // send command response
                                            commandResponse();
                                            break;
                                        case TraceCommandCode.TraceStart:
                                            clearBuffer();
                                            _readEnabled = true; // signal the sender to restart sending
                                            lock (_Lock)
                                            {
                                                Monitor.Pulse(_Lock); // sender will resume
                                            }
                                            break;
                                        case TraceCommandCode.TraceClear:
                                            // clear the trace buffer
                                            clearBuffer();
                                            break;
                                        case TraceCommandCode.SetTraceBufferConfig:
                                            // sets the trace buffer configuration
                                            try
                                            {
                                                uint ioevents = 0, posEvents = 0, powEvents = 0, ctrlEvents = 0;
                                                TraceBufferLib.ConfigValuesFromByte(msg, out ioevents, out posEvents, out powEvents, out ctrlEvents,
                                                            2);
                                                setConfig(ioevents, posEvents, powEvents, ctrlEvents);
                                                commandResponse();
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.Error.WriteLine(ex);
                                            }
                                            break;
                                        case TraceCommandCode.GetTraceBufferConfig:
                                            // gets the trace buffer configuration
                                            try
                                            {
                                                uint ioevents, posEvents, powEvents, ctrlEvents;
                                                getConfig(out ioevents, out posEvents, out powEvents, out ctrlEvents);
                                                commandResponse(TraceBufferLib.ConfigValuesToByte(ioevents, posEvents, powEvents, ctrlEvents));
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.Error.WriteLine(ex);
                                            }
                                            break;
                                        case TraceCommandCode.ClearTraceBufferConfig:
                                            // clear trace buffer configuration
                                            try
                                            {
                                                clearConfig();
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.Error.WriteLine(ex);
                                            }
                                            break;
                                        default:
                                            Console.Error.WriteLine("Error: Unrecognised command code: {0}", msg[1]);
                                            break;
                                    }
                                }
                                else
                                {
                                    Console.Error.Write("Unable to read message from client! Message received was:");
                                    for (int i = 0; i < read; i++)
                                    {
                                        Console.Error.Write($" {msg[i]:X}");
                                    }
                                    Console.Error.WriteLine();
                                }
                            }
                            catch (SocketException e)
                            {
                                if (e.SocketErrorCode != SocketError.TimedOut) throw;
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        Console.Error.WriteLine(e);
                        cleanup(ref _sock);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                    finally
                    {
                        lock (_Lock)
                        {
                            refusalCts.Cancel();
                            disconnectClient();
                        }
                        Console.WriteLine("Connection to {0}:{1} closed.{2}Waiting for connections.", remoteAddress, remotePort, Environment.NewLine);
                    }
                }
                // stop listening;
            }
            finally
            {
                // request termination
                _running = false;
                _Fd.Dispose();
                cleanup(ref _sock);
                _tcpListener.Stop();
            }
            Console.WriteLine("Listener exiting");
        }

        /// <summary>
        /// Clears the trace buffer.
        /// </summary>
        private void clearBuffer()
        {
            try
            {
                bool restoreRead = _readEnabled;
                _readEnabled = false;
                // wait for sender to become idle, so trace data can be safely discarded
                lock (_IdleLock)
                    if (!_idle)
                        if (!Monitor.Wait(_IdleLock, 1000))
                        {
                            // could not get the sender to become idle in time
                            // close it by force
                            forceIdle();
                            if (!Monitor.Wait(_IdleLock, 200))
                                Console.Error.WriteLine("Failed waiting for sender to be idle!");
                        }
                // save current configuration
                uint ioevents, posEvent, powEvent, ctrlEvents;
                getConfig(out ioevents, out posEvent, out powEvent, out ctrlEvents);
                // clear configuration
                clearConfig();
                TraceBufferSysOperations.Instance.ClearTraceBuffer();
                // restore configuration
                setConfig(ioevents, posEvent, powEvent, ctrlEvents);
                // send command response
                commandResponse();
                _readEnabled = restoreRead;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
        }

        /// <summary>
        /// Forces the sender to become idle.
        /// Note: When no trace data has been sent for a while, the sender will enter idle state anyway
        /// </summary>
        private void forceIdle()
        {
            bool restoreRead = _readEnabled;
            try
            {
                _readEnabled = false;
                uint ioevents, posEvents, powEvents, ctrlEvents;
                getConfig(out ioevents, out posEvents, out powEvents, out ctrlEvents);
                setConfig(0, 0, 0, 0x40000000u);
                setConfig(ioevents, posEvents, powEvents, ctrlEvents);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            finally
            {
                _readEnabled = restoreRead;
            }
        }

        /// <summary>
        /// Sends the command response
        /// </summary>
        /// <param name="response">response payload bytes.
        /// if it is null or has zero length, then the default response is used</param>
        private void commandResponse(byte[] response = null)
        {
            byte[] msg;
            if (response == null || response.Length == 0)
            {
                msg = new byte[] { 77, 77, 77,
				77, 0, 178, 178 };
            }
            else
            {
                if (response.Length > byte.MaxValue) throw new ArgumentException("Response payload must always fit in one byte!");
                msg = new byte[7 + response.Length];
                msg[0] = 77;
                msg[1] = 77;
                msg[2] = 77;
                msg[3] = 77;
                msg[4] = (byte)response.Length;
                for (int i = 0; i < response.Length; i++)
                {
                    msg[5 + i] = response[i];
                }
                msg[5 + response.Length] = 178;
                msg[5 + response.Length + 1] = 178;

            }
            try
            {
                lock (_Lock)
                {
                    _sock.Send(msg, 0, msg.Length, SocketFlags.None);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        /// <summary>
        /// Thread trace data sender.
        /// </summary>
        private void traceSender()
        {
            Byte[] buffer = new Byte[16384];
            try
            {
                while (_running)
                {
                    if (_activeConnection && _readEnabled)
                    {
                        // Mark sender active
                        lock (_IdleLock)
                            _idle = false;
                        int len = _Fd.Read(buffer, 0, 16384); // Will block until data is read.
                        if (len > 0 && _readEnabled)
                        {
                            try
                            {
                                lock (_Lock)
                                {
                                    // Send
                                    _sock.Send(buffer, 0, len, SocketFlags.None);
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    else
                    {
                        // sender is on, but Read is disabled
                        // Mark sender idle
                        lock (_IdleLock)
                        {
                            _idle = true;
                            Monitor.Pulse(_IdleLock);
                        }
                        // Wait for lock
                        // .Net needs the Monitor.Wait to be called inside this lock thread
                        lock (_Lock)
                        {
                            Monitor.Wait(_Lock, 1000);
                        }
                    }
                }
            }
            catch (Exception) when (!_running)
            {
                // The listener closes the device on stop, which ends a blocking read with an error.
            }
            finally
            {
                lock (_Lock)
                {
                    disconnectClient();
                }
            }
            Console.WriteLine("TraceBufferServer Exiting");
        }


        /// <summary>
        /// Sets the Control registers in the trace buffer.
        /// </summary>
        /// <param name="ioevents">Control0</param>
        /// <param name="positionEvents">Control1</param>
        /// <param name="powerEvents">Control2</param>
        /// <param name="controlEvents">Control3</param>
        private void setConfig(uint ioevents, uint positionEvents, uint powerEvents, uint controlEvents)
        {
            TraceBufferSysOperations.Instance.DisableTraceBuffer();
            TraceBufferSysOperations.Instance.SetTraceBufferControl(TraceBufferRegs.Control0, ioevents);
            TraceBufferSysOperations.Instance.SetTraceBufferControl(TraceBufferRegs.Control1, positionEvents);
            TraceBufferSysOperations.Instance.SetTraceBufferControl(TraceBufferRegs.Control2, powerEvents);
            TraceBufferSysOperations.Instance.SetTraceBufferControl(TraceBufferRegs.Control3, controlEvents | TraceBufferSysOperations.TimerOverflow);
            TraceBufferSysOperations.Instance.EnableTraceBuffer();
        }

        /// <summary>
        /// Gets the Control registers in the trace buffer.
        /// </summary>
        /// <param name="ioevents">Control0</param>
        /// <param name="positionEvents">Control1</param>
        /// <param name="powerEvents">Control2</param>
        /// <param name="controlEvents">Control3</param>
        private void getConfig(out uint ioevents, out uint positionEvents, out uint powerEvents, out uint controlEvents)
        {
            ioevents = TraceBufferSysOperations.Instance.GetTraceBufferControl(TraceBufferRegs.Control0);
            positionEvents = TraceBufferSysOperations.Instance.GetTraceBufferControl(TraceBufferRegs.Control1);
            powerEvents = TraceBufferSysOperations.Instance.GetTraceBufferControl(TraceBufferRegs.Control2);
            controlEvents = TraceBufferSysOperations.Instance.GetTraceBufferControl(TraceBufferRegs.Control3);

        }

        /// <summary>
        /// sets the control reg to zero
        /// </summary>
        private void clearConfig()
        {
            TraceBufferSysOperations.Instance.SetTraceBufferControl(_cleanConfig);
        }

        /// <summary>
        /// Cleanup the connection so that the sender thread can reconnect.
        /// </summary>
        private void disconnectClient()
        {
            _activeConnection = false;
            _readEnabled = false;
            // alert connection lost
            cleanup(ref _sock);
            try
            {
                // Clear configuration
                clearConfig();
                TraceBufferSysOperations.Instance.ClearTraceBuffer();
            }
            catch	// Swallow all cleanup exceptions
            {
            }

        }

        /// <summary>
        /// Cleans up the socket.
        /// </summary>
        /// <param name="socket"></param>
        private void cleanup(ref Socket socket)
        {
            if (socket != null)
            {
                using (socket)
                {
                    try
                    {
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    catch
                    {
                    }
                    try
                    {
                        socket.Close(500);
                    }
                    catch
                    {
                    }
                }

                socket = null;
            }
        }

        /// <summary>
        /// Stops the Trace Buffer Server.
        /// </summary>
        public void Disconnect()
        {
            if (_running == true)
            {
                _running = false;
                // wake a sender blocked on the trace device before the configuration is cleared
                forceIdle();
                lock (_Lock)
                {
                    disconnectClient();
                }
                lock (_Lock)
                {
                    Monitor.Pulse(_Lock);
                }
                _traceSend.Join();
            }
        }

        /// <summary>
        /// IDisposable implementation.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
