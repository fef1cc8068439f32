/*
 * Runs a TCP listener on a background thread that serves one client at a time. It splits received
 * UTF-8 text into messages ending at an unescaped comma followed by eol, and passes each message
 * to HandleMessageDelegate. Status and errors go out through RaiseNotificationDelegate as
 * (message, updatePanel, sendNotification, isError) tuples. StartStopListening toggles the thread.
 * The calling thread and the listening thread share IsListening, _listener and _handler, and a
 * stop clears IsListening before closing the sockets, so the blocked Accept or Receive returns and
 * the loops see the cleared flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;

namespace OBNELIN.Marker.RemoteInterfacePlugin
{
    internal class RemoteServer
    {
        private Thread? _listeningThread;
        private IPAddress? _currentIpAddress;
        private int _currentPort;
        /// <summary>
        /// Socket of the accepted client; the listening thread sets it, and StartStopListening or
        /// Disconnect can close it from other threads.
        /// </summary>
        private Socket? _handler = null;
        private Socket? _listener = null;

        public Action<(string, bool, bool, bool)> RaiseNotificationDelegate { get; set; }
        private void RaiseNotification(string message, bool updatePanel = false, bool sendNotification = false, bool isError = false)
        {
            RaiseNotificationDelegate.Invoke((message, updatePanel, sendNotification, isError));
        }

        public Action<string> HandleMessageDelegate { get; set; }
        public Action<Socket?> ConnectedDelegated { get; set; }
        public Action<string> StopDelegate { get; set; }

        /// <summary>
        /// Builds a host and adapter report plus a choice list that starts with "Any". Adapters
        /// that are down are left out of both unless F5 is held, but every scanned address is added
        /// to HostIpAddresses. suitableAddress becomes the last address that is DHCP-assigned, not
        /// loopback, and either a DNS-eligible IPv4 or any IPv6 address; it is left unchanged when
        /// none qualifies.
        /// </summary>
        public (string, IEnumerable<string> ipAdresses) GetLocalIpAddresses(ref IPAddress? suitableAddress)
        {
            var networks = NetworkInterface.GetAllNetworkInterfaces();
            string hostName = Dns.GetHostName();
            bool showInactive = Keyboard.IsKeyDown(Key.F5);
            String str = Marker.GUI.Common.Properties.GUIResources.HostName + ": " + hostName + "\nNetwork adapters:\n";
            var ipAdresses = new List<string>() { "Any" };
            foreach (var network in networks)
            {
                var proceed = showInactive || (network.OperationalStatus != OperationalStatus.Down);
                String netInfo = "- " + network.Name + " (" + network.Description + ", " + network.OperationalStatus + "):\n";
                var addresses = network.GetIPProperties().UnicastAddresses;
                foreach (var addr in addresses)
                {
                    var isLoopBack = IPAddress.IsLoopback(addr.Address);
                    var isIp4 = addr.Address.AddressFamily == AddressFamily.InterNetwork;
                    var isIp6 = (addr.Address.AddressFamily == AddressFamily.InterNetworkV6);
                    var isDnsEligable = addr.IsDnsEligible;
                    var isDHCP = addr.PrefixOrigin == PrefixOrigin.Dhcp;
                    // && binds tighter than ||, so this reads as (DNS-eligible and IPv4) or IPv6,
                    // and the result must also be non-loopback and of DHCP origin.
                    var eligable = (((!isLoopBack) && (isDnsEligable && isIp4 || isIp6)) && isDHCP);

                    HostIpAddresses.Add(addr.Address);
                    if (proceed)
                    {
                        ipAdresses.Add(addr.Address.ToString());
                    }
                    netInfo += "   - " + addr.Address?.ToString() + " (" + addr.Address.AddressFamily.ToString();
                    netInfo += ", " + addr.PrefixOrigin.ToString();
                    netInfo += isLoopBack ? ", loop back" : "";
                    netInfo += isDnsEligable ? ", DNS eligible" : "";
                    netInfo += ")\n";

                    if (eligable)
                    {
                        suitableAddress = addr.Address;
                    }
                }
                // Strips the block's final newline; the report's own final newline is stripped
                // after the loop.
                netInfo = netInfo.Remove(netInfo.Length - 1);
                if (proceed)
                {
                    str += netInfo + "\n";

                }
            }
            str = str.Remove(str.Length - 1);
            return (str, ipAdresses);
        }

        /// <summary>
        /// Returns false only after starting a new listening thread, and true otherwise: for a null
        /// address, or after a stop. A start happens when no thread exists or the previous one has
        /// stopped; in any other case the call stops the running thread.
        /// </summary>
        public bool StartStopListening(IPAddress ip, int port)
        {
            _currentIpAddress = ip;
            if (_currentIpAddress == null)
            {
                return true;
            }
            if ((_listeningThread == null || _listeningThread.ThreadState == ThreadState.Stopped))
            {
                IsListening = true;
                _listeningThread = new Thread(() => { HandleConnection(port); }) { Name = "RemoteInterfaceNetwork", IsBackground = true };
                _listeningThread.Start();
                return false;
            }
            // Cleared before the sockets are closed, so the listening loops exit once the blocked
            // Accept or Receive fails.
            IsListening = false;
            _handler?.Shutdown(SocketShutdown.Both);
            _handler?.Close();
            _handler = null;
            _listener?.Close();
            _listener = null;
            // Waits up to five seconds for the thread to finish; on timeout it reports an error,
            // and the thread reference is cleared either way.
            if (!_listeningThread.Join(5000))
            {
                RaiseNotification("Listening thread did not close within timeout.", isError: true);
            }
            _listeningThread = null;
            return true;
        }

        /// <summary>
        /// Each outer pass creates a fresh listener socket, binds it and listens with a backlog of
        /// 10. It then accepts clients one after another until IsListening is cleared.
        /// </summary>
        private void HandleConnection(int port)
        {
            byte[] bytes = new Byte[1024];
            _currentPort = port;

            var localEndPoint = new IPEndPoint(_currentIpAddress, _currentPort);
            var loopBackIpAdress = localEndPoint.Address.ToString();
            RaiseNotification("RemoteInterface started.", sendNotification: true);
            while (IsListening)
            {
                _listener?.Close();
                _listener = new Socket(_currentIpAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    ReceiveTimeout = -1, Blocking = true
                };
                // With the IPv6 wildcard, turning IPv6Only off lets the same socket accept IPv4
                // clients as well.
                if (_currentIpAddress == IPAddress.IPv6Any)
                {
                    _listener.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                }                
                String? msg;
                try
                {
                    _listener.Bind(localEndPoint);
                    _listener.Listen(10);
                    msg = $"Waiting for a connection to  {loopBackIpAdress}:{_currentPort} ...";
                    RaiseNotification(msg, updatePanel: true);
                }
                catch (Exception e)
                {
                    IsListening = false;
                    StopDelegate($"{e.Message}");
                    RaiseNotification("Can't start socket listening! Error: " + e.ToString(), isError: true, updatePanel: true);
                }
                while (IsListening)
                {
                    try
                    {
                        _handler = _listener.Accept();
                        _handler.ReceiveTimeout = -1;
                        string ipAdress = ((IPEndPoint)_handler.LocalEndPoint).Address.ToString();
                        msg = $"Connection accepted. IP address: {ipAdress}, port: {_currentPort}.";
                        RaiseNotification(msg, updatePanel: true);
                        ConnectedDelegated.Invoke(_handler);
                        // Text is accumulated across receives, because one message can arrive
                        // split over several reads, or several messages can arrive in one read.
                        String? strData = null;                        
                        while (_handler != null)
                        {                            
                            try
                            {
                                int bytesRec = _handler.Receive(bytes);
                                strData += Encoding.UTF8.GetString(bytes, 0, bytesRec);
                                // A message ends at an "eol" item (after an unescaped comma), not at "eol"
                                // inside a value; the rest waits for its own "eol".
                                Match eol;
                                // For example, "a,b,eol,c" yields the message "a,b,eol" and keeps
                                // ",c" for the next read.
                                while ((eol = Regex.Match(strData, @"(?<!\\),\s*eol", RegexOptions.IgnoreCase)).Success)
                                {
                                    HandleMessageDelegate.Invoke(strData.Substring(0, eol.Index + eol.Length));
                                    strData = strData.Substring(eol.Index + eol.Length);
                                }
                                // Zero bytes means the peer closed the connection. Complete
                                // messages were already handled above, and the incomplete tail is
                                // dropped with this session's buffer.
                                if (bytesRec == 0)
                                {
                                    break;
                                }
                            }
                            catch (SocketException se)
                            {
                                // A WouldBlock error is retried after 100 ms; any other socket
                                // error ends this client's session.
                                if (se.SocketErrorCode == SocketError.WouldBlock)
                                {
                                    Thread.Sleep(100);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        // Sent with the error flag, which makes the owner resync its listening
                        // state from IsListening.
                        RaiseNotification("Client connection closed.", updatePanel: true, isError: true);
                        msg = $"Waiting for a connection. IP address: {loopBackIpAdress}, port: {_currentPort} ...";
                        RaiseNotification(msg, updatePanel: true);
                    }
                    catch (Exception e)
                    {
                        RaiseNotification("Client connection lost. ", updatePanel: true);
                        RaiseNotification($"Client connection lost. {e}", isError: true);
                        Thread.Sleep(100);
                    }
                }
                // Pauses before the next outer pass recreates the listener.
                if (IsListening)
                {
                    Thread.Sleep(500);
                }

            }
            RaiseNotification("RemoteInterface stopped.", sendNotification: true);
        }
        public List<IPAddress> HostIpAddresses { get; } = new List<IPAddress>();
        /// <summary>
        /// Written by StartStopListening and the listening thread, and read by both listening loops
        /// as their exit condition.
        /// </summary>
        public bool IsListening { get; private set; } = true;

        /// <summary>
        /// Closes the current client, which ends the receive loop, and passes null to
        /// ConnectedDelegated so the consumer drops its socket. The listener keeps accepting new
        /// clients.
        /// </summary>
        public void Disconnect()
        {
            if (_handler != null)
            {
                _handler.Shutdown(SocketShutdown.Both);
                _handler.Close();
                _handler = null;
            }
            ConnectedDelegated.Invoke(null);
        }
    }
}
