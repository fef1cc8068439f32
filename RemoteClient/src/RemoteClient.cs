/*
 * Console TCP client that connects to a server, reads command lines from a callback, handles
 * connection commands locally and sends all others as comma-joined text before waiting for one
 * reply. Start picks the endpoint, retries Connect, then loops: parse the input, then dispatch
 * each command to HandleLocalCommands or HandleRemoteCommand. Each successful Connect starts a
 * background ReceiveChannel task on that socket. That task and the input thread share _socket,
 * _isConnected, the stopwatch and an AutoResetEvent, which the task sets when a reply arrives so
 * that HandleRemoteCommand's blocking wait ends. Server events are printed when they arrive and do
 * not end a wait.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteClient
{
    internal class RemoteClient
    {
        #region Private fields

        /// <summary>
        /// Set by ReceiveChannel on a reply or a DISCONNECTED message and awaited in
        /// HandleRemoteCommand; being auto-reset, one Set releases one wait.
        /// </summary>
        private readonly AutoResetEvent _dataReceivedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Started just before a send and stopped by the receive task on its next read, so the
        /// printed timing spans send to first received data.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly RemoteClientCommands _commands = new RemoteClientCommands();
        /// <summary>
        /// Set true only after a successful socket connect; cleared on timeout, send error, lost or
        /// disconnected connection and the local disconnect command.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// Milliseconds HandleRemoteCommand waits for a reply before reporting a timeout.
        /// </summary>
        private const int _timeout = 31000;

        /// <summary>
        /// Used as both the socket receive buffer size and the per-read array, so one Receive
        /// returns at most this many bytes.
        /// </summary>
        private const int _bufferSize = 50000;

        /// <summary>
        /// Captured once so WriteColoredLine can restore the console color after each colored line.
        /// </summary>
        private readonly ConsoleColor _defaultColor;

        private Socket _socket;

        #endregion

        #region Public methods

        public RemoteClient()
        {
            _defaultColor = Console.ForegroundColor;
        }

        /// <summary>
        /// Walks every address of every interface and keeps the last one that is not loopback, is
        /// DNS eligible, is IPv4 or IPv6 and has a DHCP prefix origin.
        /// </summary>
        public string GetDefaultIpAddress()
        {
            // retrieve all network interfaces and try to find a valid and eligble one
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            IPAddress defaultAddress = null;
            foreach (NetworkInterface networkInterface in adapters)
            {
                foreach (UnicastIPAddressInformation addrInfo in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    bool isLoopback = IPAddress.IsLoopback(addrInfo.Address);
                    bool isAddrIPV4 = addrInfo.Address.AddressFamily == AddressFamily.InterNetwork;
                    bool isAddrIPV6 = addrInfo.Address.AddressFamily == AddressFamily.InterNetworkV6;
                    bool isEligible = addrInfo.IsDnsEligible;
                    bool isDHCPEnabled = addrInfo.PrefixOrigin == PrefixOrigin.Dhcp;
                    // enabled, non loopback, DNS eligble, IPV4/IPV6, DHCP
                    if (!isLoopback && isEligible && (isAddrIPV4 || isAddrIPV6) && isDHCPEnabled)
                    {
                        // Later matches overwrite earlier ones, so the last qualifying address in
                        // enumeration order wins.
                        defaultAddress = addrInfo.Address;
                    }
                }
            }

            // With no qualifying address the client falls back to the IPv4 loopback address.
            if (defaultAddress == null)
            {
                Console.WriteLine("No suitable IP address found - using loopback interface instead. Or chose an IP address manually with command 'address'.");
                return "127.0.0.1";
            }

            return defaultAddress.ToString();
        }

        #region socket client
        /// <summary>
        /// Null or empty arguments get defaults: the address from GetDefaultIpAddress, port 350 and
        /// Console.ReadLine as the command source.
        /// </summary>
        public void Start(string ipAddressStr = null, string portStr = null, Func<string> callBackCommand = null)
        {
            try
            {

                // Establish the socket connection to the specified endpoint
                if (string.IsNullOrEmpty(ipAddressStr))
                {
                    ipAddressStr = GetDefaultIpAddress();
                }

                if (string.IsNullOrEmpty(portStr))
                {
                    portStr = "350";
                }

                if (callBackCommand == null)
                {
                    callBackCommand = Console.ReadLine;
                }

                // Up to ten connect attempts with a 10 s pause after each failure; if attempt 10
                // fails, attempt becomes 11, the loop stops and Start returns without reading
                // commands.
                int attempt = 1;
                do
                {
                    Console.Write($"{attempt}. ");
                    Connect(ipAddressStr, portStr);
                    // Connect leaves _socket null on failure, which is what this check and the
                    // loop condition rely on.
                    if (_socket == null)
                    {
                        Thread.Sleep(10000); // wait 10 sec for next connection attempt
                        attempt++;
                    }
                }
                while ((_socket == null) && attempt < 11);

                if (_socket == null)
                {
                    // failed more than 10 times, so quit
                    return;
                }

                Console.WriteLine("Type in a command, e. g. 'arm, eol' to arm the laser:");
                bool isRunning = true;

                // Main execution loop
                do
                {
                    WritePrompt();

                    // Blocks until the callback returns the next line; with file input it is
                    // SynchronousSocketClient.NextCommand.
                    string nextCommand = callBackCommand();

                    // Parse the string to a command
                    RemoteClientCommand[] RemoteCommands = _commands.ParseCommands(nextCommand, false);

                    // Input that parses to no commands just shows the prompt again.
                    if (RemoteCommands.Length == 0)
                    {
                        continue;
                    }

                    foreach (var RemoteCommand in RemoteCommands)
                    {
                        if (!RemoteCommand.IsKnownCommand)
                        {
                            WriteColoredLine("Unknown command '" + RemoteCommand.Name + "'!", ConsoleColor.Red);
                        }

                        bool handled = false;
                        if (RemoteCommand.Type == RemoteClientCommand.CommandType.local)
                        {
                            // The ref arguments let an 'address' command change the endpoint that
                            // later 'connect' commands use.
                            handled = HandleLocalCommands(RemoteCommand, ref ipAddressStr, ref portStr);
                            // An exit command stops the loop at once, so any commands after it on
                            // the same line are skipped.
                            if (RemoteCommand.IsExit)
                            {
                                isRunning = false;
                                break;
                            }
                        }

                        // Commands not handled locally, including every non-local type, are sent
                        // to the server.
                        if (!handled)
                        {
                            HandleRemoteCommand(RemoteCommand);
                        }
                    }
                }
                while (isRunning);

                // Sends a disconnect request to the server only while still marked connected.
                Disconnect();
            }
            catch (Exception e)
            {
                // Any exception escaping the session ends Start; it is printed in red followed by
                // a new prompt.
                WriteColoredLine(e.ToString(), ConsoleColor.Red, true);
            }
        }

        /// <summary>
        /// Handle all local commands which may occur
        /// </summary>
        /// <param name="RemoteCommand">Current command</param>
        /// <param name="ipAddressStr">IP address currently used</param>
        /// <param name="portStr">Port currently used</param>
        /// <returns>true if handled</returns>
        // ReSharper disable once RedundantAssignment
        private bool HandleLocalCommands(RemoteClientCommand RemoteCommand, ref string ipAddressStr, ref string portStr)
        {
            if (RemoteCommand.IsCommand("address"))
            {
                // Values always ends with "eol": address and port plus "eol" give a length of 3.
                if (RemoteCommand.Values.Length != 3)
                {
                    WriteColoredLine("Command 'address' needs two parameters - address and port unchanged", ConsoleColor.Red);
                }
                else
                {
                    // Only the stored strings change; the live socket stays on the old endpoint
                    // until a disconnect and connect.
                    ipAddressStr = RemoteCommand.Values[0];
                    portStr = RemoteCommand.Values[1];
                    Console.WriteLine("New IP address: " + ipAddressStr + ", new port: " + portStr + ". Disconnect and connect to activate.");
                }
                return true;
            }

            if (RemoteCommand.IsDisConnect)
            {
                // Disconnect does nothing when not marked connected, so the socket is closed and
                // cleared here as well, which also releases a socket left behind after a timeout.
                Disconnect();
                _socket?.Close();
                _socket = null;
                _isConnected = false;
                return true;
            }

            if (RemoteCommand.IsConnect)
            {
                // After a timeout or send error _isConnected is false, so 'connect' can build a
                // fresh socket without a prior disconnect.
                if (_isConnected)
                {
                    Console.WriteLine("Connection already established.");
                }
                else
                {
                    Connect(ipAddressStr, portStr);
                }
                return true;
            }

            if (RemoteCommand.IsCommand("exit"))
            {
                // Returning true keeps 'exit' from being sent to the server; Start ends the loop.
                return true;
            }

            if (RemoteCommand.IsCommand("clear"))
            {
                Console.Clear();
                return true;
            }

            if (RemoteCommand.IsCommand("help"))
            {
                _commands.PrintHelp(RemoteCommand);
                return true;
            }

            // False tells Start to forward the command to the server.
            return false;
        }

        /// <summary>
        /// Connects to server with given IP address and port.
        /// </summary>
        /// <param name="ipAddressStr">IP address of server</param>
        /// <param name="portStr">Port of server</param>
        private void Connect(string ipAddressStr, string portStr)
        {
            // A string that is not a literal IP address is resolved by DNS and each resolved
            // address is tried through a recursive call, stopping at the first one that leaves
            // _socket set.
            if (!IPAddress.TryParse(ipAddressStr, out var ipAddress))
            {
                // test with dns name
                var hostEntry = Dns.GetHostEntry(ipAddressStr);
                if (hostEntry != null)
                {
                    foreach (var address in hostEntry.AddressList)
                    {
                        Connect(address.ToString(), portStr);
                        if (_socket != null)
                        {
                            return;
                        }
                    }
                }
            }
            else
            {
                // A non-numeric port makes int.Parse throw before any socket exists; the exception
                // leaves Connect and is caught in Start.
                int port = int.Parse(portStr);
                IPEndPoint endPoint = new IPEndPoint(ipAddress, port);
                Console.WriteLine($"Trying to connect with port {port} on IP Address {ipAddress} ...");

                // A socket left from an earlier connection is closed, which ends its receive task.
                _socket?.Close();

                // ReceiveTimeout -1 makes Receive block without limit, so ReceiveChannel waits for
                // data as long as the socket is open.
                Socket socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    ReceiveBufferSize = _bufferSize,
                    ReceiveTimeout = -1
                };

                try
                {
                    socket.Connect(endPoint);

                    // _socket is assigned only after Connect succeeds, so a failed attempt never
                    // exposes a half-open socket.
                    _socket = socket;
                    WriteColoredLine($"Socket connected to {socket.RemoteEndPoint}", ConsoleColor.Green);
                    Console.Title = $"Connected to {socket.RemoteEndPoint}";
                    // The receive task reads only this socket, never one of a later connection.
                    _isConnected = true; // mark as connected

                    // start receive loop
                    Task.Factory.StartNew(() => ReceiveChannel(socket));
                }
                catch (Exception e)
                {
                    // On failure _socket becomes null, which Start's retry loop treats as a failed
                    // attempt.
                    Console.Title = "Disconnected";
                    WriteColoredLine(e.Message, ConsoleColor.Red);
                    _socket = null;
                }
            }
        }

        /// <summary>
        /// Disconnects from server.
        /// </summary>
        private void Disconnect()
        {
            // Returns silently when not marked connected, so after a timeout or lost connection no
            // disconnect request is sent.
            if (!_isConnected)
            {
                return;
            }

            Console.Title = "Disconnected";

            if (_socket == null)
            {
                WriteColoredLine("Not connected.", ConsoleColor.Red);
                return;
            }

            // Read before the socket is closed and cleared so the closing message can still name
            // the server.
            string hostInfo = _socket.RemoteEndPoint.ToString();
            try
            {
                // try to send an disconnect request to server
                RemoteClientCommand RemoteCommand = _commands.Parse("disconnect", false);
                // Sends "disconnect,eol" and waits up to the timeout for the reply; a DISCONNECTED
                // reply also makes the receive task return.
                HandleRemoteCommand(RemoteCommand);

                _socket.Shutdown(SocketShutdown.Both);
                _socket.Close();
                _socket = null;
            }
            catch (Exception e)
            {
                WriteColoredLine(e.Message, ConsoleColor.Red);
            }
            Console.WriteLine("Socket " + hostInfo + " closed.");
        }

        /// <summary>
        /// Handles commands which are implemented on server.
        /// </summary>
        /// <param name="RemoteCommand">Remote command to handle.</param>;
        private void HandleRemoteCommand(RemoteClientCommand RemoteCommand)
        {
            // Called by Start for non-local commands and by Disconnect for the disconnect request.
            if (_socket == null)
            {
                WriteColoredLine("Socket not connected.", ConsoleColor.Red);
                return;
            }

            try
            {
                // Encode the complete RemoteCommand
                var command = RemoteCommand.ToString();
                // For a command named "arm" with Values ["eol"] the sent text is "arm,eol",
                // because Values always ends with the eol marker.
                byte[] bytes = Encoding.UTF8.GetBytes(command);

                // Reset and restarted for each command so the timing shown by ReceiveChannel
                // refers to this send only.
                _stopwatch.Reset();
                _stopwatch.Start();

                // A reply that came after an earlier wait timed out must not end this wait.
                _dataReceivedEvent.Reset();

                // Send one line with one command to the remote device.
                _socket.Send(bytes);

                WriteColoredLine("Waiting for response to command '" + command + "' ...", ConsoleColor.DarkCyan);

                // Wait until there data are send back - Async-handling takes place in ReceiveChannel()
                if (!_dataReceivedEvent.WaitOne(_timeout))
                {
                    // Only the wait ends; a late reply is still printed by the receive task.
                    WriteColoredLine("Timed out waiting for response.", ConsoleColor.Red);
                    // A later "connect" closes this socket, which ends its receive task.
                    _isConnected = false;
                }
            }
            catch (Exception e)
            {
                // A send failure also clears the connected flag so a later 'connect' is accepted.
                _isConnected = false;
                WriteColoredLine(e.Message, ConsoleColor.Red);
            }
        }

        /// <summary>
        /// Async handling of the data received by the socket
        /// </summary>
        private void ReceiveChannel(Socket socket)
        {
            // Runs on a pool thread for one socket; each Receive result is handled as one complete
            // message.
            while (true)
            {
                // A fresh array per read, sized to the receive buffer.
                byte[] bytes = new byte[_bufferSize];

                // Receive the response from the remote device, blocks until data available.
                int bytesRec = socket.Receive(bytes);

                string readString = Encoding.UTF8.GetString(bytes, 0, bytesRec);

                _stopwatch.Stop();

                // Receive returns 0 when the server closes the connection, which decodes to an
                // empty string and ends this task.
                if (string.IsNullOrEmpty(readString))
                {
                    WriteColoredLine("Connection lost.", ConsoleColor.Red, true);
                    _isConnected = false;
                    return;
                }


                // Only an exact match counts; the event is set so a pending disconnect wait
                // returns at once.
                if (readString == ResponseCodes.DISCONNECTED)
                {
                    Console.WriteLine("Connection disconnected.");
                    _dataReceivedEvent.Set();
                    _isConnected = false;
                    return;
                }

                // Events are printed but do not set the event, so a command waiting for its reply
                // keeps waiting.
                if (readString.StartsWith(ResponseCodes.EVT + ","))
                {
                    // Write an incoming event 
                    WriteColoredLine(readString, ConsoleColor.Cyan, true);
                    continue;
                }

                // if the response was not an event than write the result to the console
                Console.WriteLine("received");
                Console.WriteLine("content-length: " + FormatBytes(bytesRec));
                Console.WriteLine($"timing        : {_stopwatch.ElapsedMilliseconds} ms");
                Console.Write("response      : ");
                WriteColoredLine(readString, ConsoleColor.Yellow);

                // Releases the HandleRemoteCommand wait for the current command.
                _dataReceivedEvent.Set();
            }
            // ReSharper disable once FunctionNeverReturns
        }

        /// <summary>
        /// Returns the byte count as a plain decimal number, for example 1234 as "1234".
        /// </summary>
        private string FormatBytes(int bytes)
        {
            return string.Format("{0}", bytes);
        }

        /// <summary>
        /// With appendPrompt the prompt is rewritten, used for output from the receive task that
        /// arrives while the user may be typing.
        /// </summary>
        private void WriteColoredLine(string text, ConsoleColor color = ConsoleColor.Red, bool appendPrompt = false)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ForegroundColor = _defaultColor;
            if (appendPrompt)
            {
                WritePrompt();
            }
        }

        private void WritePrompt()
        {

            Console.Write("> ");
        }

        #endregion

        #endregion
    }
}
