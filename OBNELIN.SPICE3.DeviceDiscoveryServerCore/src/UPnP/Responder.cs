/*
 * Answers discovery M-SEARCH requests on UDP port 1909 with a fixed HTTP-style reply giving a
 * LOCATION URL and a USN built from the card's serial number. Start opens one socket per usable
 * network interface and address family and runs each in its own task; Stop cancels a shared token
 * and waits for those tasks, and Restart does both in turn. The token source, task list and serial
 * number are static, so they are shared by every Responder instance, and Start must not run again
 * before Stop has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.SPICE3.UPnP {
    public class Responder : IDisposable {

        private static readonly IPAddress MulticastV4Addr = IPAddress.Parse("239.255.255.250");
        private static readonly IPAddress MulticastV6AddrLinkLocal = IPAddress.Parse("FF02::C");

        /// <summary>
        /// Replaced on each Start; Stop cancels it to end every Run loop at once.
        /// </summary>
        private static CancellationTokenSource cts = null;
        /// <summary>
        /// Tasks started by the latest Start, awaited by Stop.
        /// </summary>
        private static List<Task> taskList = null;
        /// <summary>
        /// Set by the constructor and read when building each reply and when logging.
        /// </summary>
        private static string cardSerialNumber = null;

        /// <summary>
        /// Off the target returns a fixed serial; on it runs an external program and uses its
        /// trimmed standard output, returning another fixed serial if starting or reading it
        /// throws.
        /// </summary>
        private static string GetCardSerialNumber() {
            // if not on target, lie about the card's serial number!
            if (!DeviceDiscoveryServerProgram.IsRunningOnTarget) {
                return "SP300666";
            }
            // let the "cardserialnumber" program read it from the (target) EEPROM ...
            try {
                var proc = new Process {
                    StartInfo = {
                        FileName = "/opt/OBNELIN/SPICE3/bin/cardserialnumber",
                            UseShellExecute = false,
                            RedirectStandardOutput = true
                    }
                };
                proc.Start();
                var sn = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return sn.Trim();
            } catch (Exception e) {
                Console.WriteLine("GetCardSerialNumber() failed: {0}", e.ToString());
                return "SP300000";
            }
        }

        /// <summary>
        /// Returns the first IPv4 unicast address for IPv4; for IPv6 only a link-local or
        /// site-local address qualifies, so a NIC with just global IPv6 addresses yields null.
        /// </summary>
        private static IPAddress GetLocalAddress(NetworkInterface i, AddressFamily af) {
            var ipProps = i.GetIPProperties();
            var uniAddrs = ipProps.UnicastAddresses;
            foreach (var addrInfo in uniAddrs) {
                if (addrInfo.Address.AddressFamily == af) {
                    if (af == AddressFamily.InterNetwork) {
                        return addrInfo.Address; // IPv4
                    } else if (addrInfo.Address.IsIPv6LinkLocal || addrInfo.Address.IsIPv6SiteLocal) {
                        return addrInfo.Address; // IPv6
                    }
                }
            }
            return null;
        }

        public Responder() {
            cardSerialNumber = GetCardSerialNumber();
        }

        /// <summary>
        /// Builds one listening socket for a NIC and address family plus the reply it will send.
        /// Returns null when the NIC has no suitable address or any step throws, and Start then
        /// skips that pair.
        /// </summary>
        private UdpServerInfo makeUdpServerInfo(AddressFamily af, NetworkInterface nic) {
            if (DeviceDiscoveryServerProgram.cmdLineOptions.Verbose) {
                Console.WriteLine("Making UdpServerInfo for {0} on {1} ...", af, nic.Name);
            }
            var endpointAddr = (af == AddressFamily.InterNetworkV6) ? IPAddress.IPv6Any : IPAddress.Any;
            var multicastGroupAddr = (af == AddressFamily.InterNetworkV6) ? MulticastV6AddrLinkLocal : MulticastV4Addr;
            try {
                var nicAddr = GetLocalAddress(nic, af);
                if (nicAddr != null) {
                    var uc = new UdpClient(af);
                    // ReuseAddress lets the sockets of every interface and family bind the same
                    // port; without it the second bind would fail and that pair would be dropped.
                    uc.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    uc.ExclusiveAddressUse = false;
                    if (DeviceDiscoveryServerProgram.cmdLineOptions.Verbose) {
                        Console.WriteLine("Binding to {0} ...", endpointAddr);
                    }
                    // Binding to the wildcard address receives on every interface; Run answers
                    // only datagrams that arrived on this socket's own interface.
                    uc.Client.Bind(new IPEndPoint(endpointAddr, 1909));
                    // Turns on packet information so ReceiveMessageFromAsync in Run reports the
                    // arrival interface index that Run filters on.
                    uc.Client.SetSocketOption(af == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
                    if (DeviceDiscoveryServerProgram.cmdLineOptions.Verbose) {
                        Console.WriteLine("Joining multicast group {0} ...", multicastGroupAddr);
                    }
                    if (af == AddressFamily.InterNetworkV6) {
                        // IPv6 joins by interface index, taken from the address's scope id; IPv4
                        // joins by the NIC's local address.
                        uc.JoinMulticastGroup((int)nicAddr.ScopeId, multicastGroupAddr);
                    } else {
                        uc.JoinMulticastGroup(multicastGroupAddr, nicAddr);
                    }
                    // the following line seems to make absolutely 0% difference ...
                    uc.EnableBroadcast = true;
                    string loc = null; // LOCATION
                    if (nicAddr.AddressFamily == AddressFamily.InterNetworkV6) {
                        var t = nicAddr.ToString();
                        int i = t.IndexOf("%");
                        if (i > -1) {
                            t = t.Substring(0, i);
                        }
                        loc = "http://[" + t + "]:9980/";
                    } else {
                        loc = "http://" + nicAddr.ToString() + ":9980/";
                    }
                    var responseDataString = "HTTP/1.1 200 OK\r\n" +
                        "LOCATION:" + loc + "\r\n" +
                        // the following format is for sure!
                        "USN:uuid:Upnp-SP-ICE-3-Card-" + cardSerialNumber + "::upnp:rootdevice\r\n\r\n";
                    // The reply bytes are built once per socket and reused for every answer.
                    var responseData = Encoding.ASCII.GetBytes(responseDataString);
                    return new UdpServerInfo(uc, responseData, nic, loc);
                } else {
                    Console.WriteLine("Could not get a local address for {0}!", nic.Name);
                    return null;
                }
            } catch (Exception e) {
                Console.WriteLine("makeUdpServerInfo() caught ...");
                Console.WriteLine(e);
                return null;
            }
        }

        /// <summary>
        /// Each NIC that can send, is up and whose description is not loopback gets an IPv6 then an
        /// IPv4 socket, each with its own task sharing one cancellation token.
        /// </summary>
        public void Start() {
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            taskList = new List<Task>();
            var nifs = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var nif in nifs) {
                if (nif.IsReceiveOnly) {
                    // we're only interested in NICs that we can send on
                    continue;
                }
                if (nif.OperationalStatus != OperationalStatus.Up) {
                    // we're only interested in *up* NICs
                    continue;
                }
                if (nif.Description.StartsWith("lo") || nif.Description.Contains("Loopback")) {
                    // and no loopback!
                    continue;
                }
                //
                // create an UpnUdpServerInfo instance for each interface/IP-address
                // (IPv6 first)
                // 
                var ipv6ServerInfo = makeUdpServerInfo(AddressFamily.InterNetworkV6, nif);
                if (ipv6ServerInfo != null) {
                    taskList.Add(Task.Run(() => { Run(ipv6ServerInfo, ct); }));
                }
                var ipv4ServerInfo = makeUdpServerInfo(AddressFamily.InterNetwork, nif);
                if (ipv4ServerInfo != null) {
                    taskList.Add(Task.Run(() => { Run(ipv4ServerInfo, ct); }));
                }
            }
        }

        /// <summary>
        /// Does nothing before the first Start. Cancelling makes each Run close its socket and
        /// return, so waiting here is what frees the port before Restart rebinds.
        /// </summary>
        public void Stop() {
            if (cts != null) {
                cts.Cancel();
                try {
                    Task.WaitAll(taskList.ToArray());
                } catch (AggregateException e) {
                    Console.WriteLine("Stop() caught ...");
                    Console.WriteLine(e);
                }
                if (DeviceDiscoveryServerProgram.cmdLineOptions.Verbose) {
                    Console.WriteLine("All tasks finished.");
                }
            }
        }

        public void Restart() {
            Stop();
            Start();
        }

        // look at this as the executive that all Tasks run in ...
        private void Run(UdpServerInfo udpServerInfo, CancellationToken ct) {
            var uc = udpServerInfo.Client;
            var responseData = udpServerInfo.ResponseData;
            var nic = udpServerInfo.Nic;
            var loc = udpServerInfo.Location;
            try {
                Console.WriteLine("[{0}] Responder.Run() listening to {1} on {2}.", Task.CurrentId, uc.Client.LocalEndPoint, nic.Name);
                // The interface index is read once per task from the NIC's IPv4 or IPv6
                // properties, matching the socket's family, and is compared with each datagram's
                // arrival interface below.
                int ifIndex = uc.Client.AddressFamily == AddressFamily.InterNetworkV6 ? nic.GetIPProperties().GetIPv6Properties().Index : nic.GetIPProperties().GetIPv4Properties().Index;
                while (!ct.IsCancellationRequested) {
                    // A fresh 64 KiB buffer per receive holds any UDP datagram; only the received
                    // bytes are copied out later.
                    var buf = new byte[65536];
                    EndPoint anyEp = new IPEndPoint(uc.Client.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    Task<SocketReceiveMessageFromResult> t = uc.Client.ReceiveMessageFromAsync(new ArraySegment<byte>(buf), SocketFlags.None, anyEp);
                    try {
                        // Waits for the datagram or for cancellation, which throws
                        // OperationCanceledException; the receive itself stays pending after that.
                        Task.WaitAny(new Task[] { t }, ct);
                    } catch (OperationCanceledException e) {
                        // the only exception thrown that we can see is **OperationCanceledException** !
                        if (DeviceDiscoveryServerProgram.cmdLineOptions.Verbose) {
                            Console.WriteLine("[{0}] Responder.Run() caught: {1} ", Task.CurrentId, e.Message);
                        }
                    }
                    // Closing the socket ends the pending receive; continue goes back to the loop
                    // test, which is now false, so the task ends.
                    if (ct.IsCancellationRequested) {
                        // stop the damn blocking process!!
                        try {
                            uc.Close();
                        } catch (Exception) {}
                        continue; // out of while () block
                    }
                    // 
                    // A poorly-behaved UPnP-capable device over here:
                    // http://stackoverflow.com/questions/17540569/upnp-msearch-request-using-c-sharp
                    // sends out an MS-SEARCH every ~1s !!
                    // 
                    try {
                    // Rethrows a receive failure; a SocketException is logged below and only that
                    // datagram is lost.
                    var rm = t.GetAwaiter().GetResult();
                    // Only the socket of the interface the datagram arrived on answers it.
                    if (rm.PacketInformation.Interface != ifIndex) {
                        continue;
                    }
                    var ur = new UdpReceiveResult(new ArraySegment<byte>(buf, 0, rm.ReceivedBytes).ToArray(), (IPEndPoint)rm.RemoteEndPoint);
                    var msg = Encoding.ASCII.GetString(ur.Buffer);
                    var remoteEP = ur.RemoteEndPoint;
                    // IPv4-mapped IPv6 senders appear as plain IPv4 only in the log lines; the
                    // reply goes to the original endpoint.
                    var remoteIp = remoteEP.Address.IsIPv4MappedToIPv6 ? remoteEP.Address.MapToIPv4() : remoteEP.Address;
                    // Both text tests are case-sensitive; any other datagram is only logged, and
                    // only with the alltraffic switch.
                    if (msg.StartsWith("M-SEARCH") && msg.Contains("spice3carddevice")) {
                        if (DeviceDiscoveryServerProgram.cmdLineOptions.Verbose) {
                            Console.WriteLine("[{0}] M-SEARCH from {1} ...", Task.CurrentId, remoteIp.ToString());
                            Console.WriteLine("[{0}] responding with {1} at {2}", Task.CurrentId, cardSerialNumber, loc);
                        }
                        // Send it three times each; sadly (undocumentedly) the sending is anything but guaranteed ...
                        // and of course there's "discussion" over the web as to whether or not a MX timeout of
                        // 1 sec. is to be obeyed in picking one SSDP entry to start with!
                        uc.Send(responseData, responseData.Length, ur.RemoteEndPoint);
                        uc.Send(responseData, responseData.Length, ur.RemoteEndPoint);
                        uc.Send(responseData, responseData.Length, ur.RemoteEndPoint);
                    } else if (DeviceDiscoveryServerProgram.cmdLineOptions.AllTraffic) {
                        Console.WriteLine("[{0}] from {1} ...", Task.CurrentId, remoteIp.ToString());
                        Console.WriteLine("{0}", msg);
                    }
                    } catch (SocketException e) {
                        Console.WriteLine("[{0}] Responder.Run() caught: {1}", Task.CurrentId, e.Message);
                    }
                }
            } catch (Exception e) {
                // Any other exception ends this loop after logging, so the task completes without
                // a fault and Stop's WaitAll still returns.
                Console.WriteLine("[{0}] Responder.Run() caught ...", Task.CurrentId);
                Console.WriteLine("{0}", e);
            }
            Console.WriteLine("[{0}] Responder.Run() finished.", Task.CurrentId);
        }
        /// <summary>
        /// Called when Main's using block ends; exceptions from Stop are swallowed so disposal
        /// completes.
        /// </summary>
        public void Dispose() {
            try {
                Stop();
            } catch (Exception) {
                //ignore
            }
        }
    }
}
