/*
 * Answers UPnP-style M-SEARCH discovery requests on each network interface that is up, not
 * receive-only and not described as loopback, for IPv6 and then IPv4. Start builds one UDP socket
 * per interface and family on port 1909. Each socket joins that family's multicast group and holds
 * a ready-made HTTP-style reply, which points to port 9980 on the interface address and carries
 * the card serial number. Start then runs Run for each socket on its own task. The tasks share one
 * static cancellation source and task list: Stop cancels and waits for them, Restart is Stop
 * followed by Start, and Dispose calls Stop.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Text;
using OBNELIN.SPICE3.Card;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;

namespace OBNELIN.SPICE3.DeviceDiscoveryServerCore
{
    /// <summary>
    /// Immutable bundle passed from makeUdpServerInfo to Run: the socket, the precomputed reply
    /// bytes, the interface whose index filters incoming datagrams, and the location, which Run
    /// uses only in log output.
    /// </summary>
    public sealed class UdpServerInfo
    {
        public UdpClient Client { get; }
        public byte[] ResponseData { get; }
        public NetworkInterface Nic { get; }
        public String Location { get; }

        public UdpServerInfo(UdpClient uc, byte[] rd, NetworkInterface ni, String loc)
        {
            Client = uc;
            ResponseData = rd;
            Nic = ni;
            Location = loc;
        }
    }

    public class Responder : IDisposable
    {
        // UPnP multicast addresses:
        static readonly IPAddress MulticastV4Addr = IPAddress.Parse("239.255.255.250");
        /// <summary>
        /// A link-local group, so the IPv6 join below passes the interface scope id to pick the
        /// interface it is joined on.
        /// </summary>
        static readonly IPAddress MulticastV6AddrLinkLocal = IPAddress.Parse("FF02::C");

        /// <summary>
        /// Static, so all Responder instances share it; every Start replaces both fields, and Stop
        /// acts on whatever the latest Start created.
        /// </summary>
        static CancellationTokenSource cts = null;
        static List<Task> taskList = null;

        /// <summary>
        /// Returns null when the interface has no matching address, for example an IPv6 interface
        /// with only global addresses; the caller then creates no socket for that family.
        /// </summary>
        static IPAddress GetLocalAddress(NetworkInterface i, AddressFamily af)
        {
            foreach (UnicastIPAddressInformation ip in i.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily == af)
                {
                    if (af == AddressFamily.InterNetwork)
                    {
                        // Use the very first IPv4 we find.
                        return ip.Address;                  
                    }
                    else
                    {
                        // Use the first address that is IPv6 link-local or site-local.
                        if (!ip.Address.IsIPv6LinkLocal && !ip.Address.IsIPv6SiteLocal)
                        {
                            continue;
                        }

                        return ip.Address; // Very first address that fits!
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null, after logging, when no usable address exists or any step throws; Start
        /// then simply runs no task for that family on that interface.
        /// </summary>
        UdpServerInfo makeUdpServerInfo(AddressFamily af, NetworkInterface nic)
        {
            if(DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
            {
                Console.WriteLine("Making UdpServerInfo for {0} on {1} ...", af, nic.Name);
            }

            // Binding to the wildcard address lets both sockets of one family share port 1909; Run
            // answers only datagrams that arrived on this socket's own interface.
            IPAddress bindAddr = af == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
            IPAddress mcastAddr = af == AddressFamily.InterNetworkV6 ? MulticastV6AddrLinkLocal : MulticastV4Addr;

            try
            {
                IPAddress localAddr = GetLocalAddress(nic, af);

                if (localAddr != null)
                {
                    UdpClient uc = new UdpClient(af);
                    uc.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, optionValue: true);

                    // On Linux the socket is already bound twice per NIC, on IPv6 and IPv4. On IPv6 the socket can be bound to the local link-local address
                    // and the multicast address.
                    uc.ExclusiveAddressUse = false;
                    if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                    {
                        Console.WriteLine("Binding to {0} ...", bindAddr);
                    }
                    // ExclusiveAddressUse is cleared just above because it can only be changed
                    // before Bind; several sockets of one family then bind the same wildcard port.
                    uc.Client.Bind(new IPEndPoint(bindAddr, 1909));
                    // Makes each receive report the interface index a datagram arrived on; Run
                    // compares that index with ifIndex, and without this option the check cannot
                    // be made.
                    uc.Client.SetSocketOption(af == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);

                    if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                    {
                        Console.WriteLine("Joining multicast group {0} ...", mcastAddr);
                    }
                    if (af == AddressFamily.InterNetworkV6)
                    {
                        // IPv6 picks the interface by index (the address ScopeId), whereas IPv4
                        // picks it by its local address.
                        uc.JoinMulticastGroup((int)localAddr.ScopeId, mcastAddr);
                    }
                    else // IPv4
                    {
                        uc.JoinMulticastGroup(mcastAddr, localAddr);
                    }

                    uc.EnableBroadcast = true;

                    String location = null;
                    if(localAddr.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        string sip6 = localAddr.ToString();
                        int percent = sip6.IndexOf("%");
                        if (percent > -1) { sip6 = sip6.Substring(0, percent); }

                        location = "http://[" + sip6 + "]:9980/";

                    }
                    else
                    { 
                        location = "http://" + localAddr.ToString() + ":9980/";
                    }

                    // Built once per socket; the empty line after the USN header ends the header
                    // block. The serial number comes from EepromManager, which reads it once and
                    // caches it.
                    String responseString = "HTTP/1.1 200 OK\r\n" +
                                           "LOCATION:" + location + "\r\n" +
                                           "USN:uuid:Upnp-SP-ICE-3-Card-" + EepromManager.GetCardSerialNumber() + "::upnp:rootdevice\r\n\r\n";

                    byte[] responseData = Encoding.ASCII.GetBytes(responseString);

                    return new UdpServerInfo(uc, responseData, nic, location);
                }

                Console.WriteLine("Could not get a local address for {0}!", nic.Name);
                return null;
            }
            catch(Exception e)
            {
                Console.WriteLine($"makeUdpServerInfo() caught ...");
                Console.WriteLine(e);
                return null;
            }
        }

        /// <summary>
        /// All tasks get the same token. Each lambda captures that iteration's own server info, so
        /// every task serves exactly one socket.
        /// </summary>
        public void Start()
        {
            cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;

            taskList = new List<System.Threading.Tasks.Task>();

            foreach( NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces() )
            {
                // Skip loopback and other irrelevant interfaces.
                if (nic.IsReceiveOnly || nic.OperationalStatus != OperationalStatus.Up || nic.Description.StartsWith("lo") || nic.Description.Contains("Loopback")) { continue; }

                // Start servers for IPv6, first.
                UdpServerInfo ipv6ServerInfo = makeUdpServerInfo(AddressFamily.InterNetworkV6, nic);
                if (ipv6ServerInfo != null)
                {
                    taskList.Add(Task.Run(() => Run(ipv6ServerInfo, ct)));
                }

                // Then for IPv4.
                UdpServerInfo ipv4ServerInfo = makeUdpServerInfo(AddressFamily.InterNetwork, nic);

                if (ipv4ServerInfo != null)
                {
                    taskList.Add(Task.Run(() => Run(ipv4ServerInfo, ct)));
                }
            }
        }

        /// <summary>
        /// Cancelling wakes Run's wait on the token; Run then closes its socket and leaves its
        /// loop, which lets WaitAll return.
        /// </summary>
        public void Stop()
        {
            // Signal all UdpClient loops to stop.
            if (cts != null)
            {
                cts.Cancel();

                // Wait for all UdpClient loops to stop.
                try
                {
                    Task.WaitAll(taskList.ToArray());
                }
                catch (AggregateException e)
                {
                    Console.WriteLine($"Stop() caught ...");
                    Console.WriteLine(e);
                }

                if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose) { Console.WriteLine("All tasks finished."); }
            }
        }

        /// <summary>
        /// Start enumerates interfaces again, so interface and address changes made since the last
        /// start are picked up; Program calls this on SIGHUP.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        /// <summary>
        /// Each loop pass posts one receive into a fresh 64 KiB buffer, then waits until the
        /// receive completes or cancellation is requested.
        /// </summary>
        void Run(UdpServerInfo udpServerInfo, CancellationToken ct)
        {
            UdpClient uc = udpServerInfo.Client;
            byte[] responseData = udpServerInfo.ResponseData;
            NetworkInterface nic = udpServerInfo.Nic;
            String location = udpServerInfo.Location;

            try
            {
                Console.WriteLine($"[{Task.CurrentId}] Responder.Run() listening to {uc.Client.LocalEndPoint} on {nic.Name}.");
                // Index of this socket's interface in its own address family, compared against the
                // arrival interface of each datagram.
                int ifIndex = uc.Client.AddressFamily == AddressFamily.InterNetworkV6 ? nic.GetIPProperties().GetIPv6Properties().Index : nic.GetIPProperties().GetIPv4Properties().Index;

                // This loop ends on token cancellation.
                while (!ct.IsCancellationRequested)
                {
                    // Start UdpClient listening.
                    byte[] buf = new byte[65536];
                    // Only a placeholder sender of the socket's family; the real sender comes back
                    // in the receive result.
                    EndPoint anyEp = new IPEndPoint(uc.Client.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    System.Threading.Tasks.Task <SocketReceiveMessageFromResult> ut = uc.Client.ReceiveMessageFromAsync(new ArraySegment<byte>(buf), SocketFlags.None, anyEp);

                    try
                    {
                        // Throws OperationCanceledException if the token fires first; it is caught
                        // so that the cancellation check below can close the socket.
                        Task.WaitAny(new Task[] { ut }, ct);
                    }
                    catch (OperationCanceledException e)
                    {
                        if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose) { Console.WriteLine($"[{Task.CurrentId}] Responder.Run() caught: {e.Message} "); }
                    }

                    // Closing the socket also ends the receive that is still pending, and break
                    // leaves the loop in either case.
                    if (ct.IsCancellationRequested)
                    {
                        try
                        {
                            uc.Close();
                            break;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }

                    // A SocketException from a receive or a send is only logged, and the loop goes
                    // on to the next receive.
                    try
                    {
                    // Read from UdpClient
                    SocketReceiveMessageFromResult rm = ut.GetAwaiter().GetResult();
                    // Only the socket of the interface the datagram arrived on answers it.
                    if (rm.PacketInformation.Interface != ifIndex) { continue; }
                    // Copies exactly the received bytes out of the 64 KiB buffer.
                    UdpReceiveResult res = new UdpReceiveResult(new ArraySegment<byte>(buf, 0, rm.ReceivedBytes).ToArray(), (IPEndPoint)rm.RemoteEndPoint);

                    // Check for string `spice3carddevice` that is added to all M-SEARCH service types as part of
                    // the protocol.
                    string resString = Encoding.ASCII.GetString(res.Buffer);
                    var ipAddr = res.RemoteEndPoint.Address.IsIPv4MappedToIPv6 ? res.RemoteEndPoint.Address.MapToIPv4() : res.RemoteEndPoint.Address;

                    // Both tests are case-sensitive: the datagram must start with "M-SEARCH" and
                    // contain the marker anywhere.
                    if (resString.StartsWith("M-SEARCH") && resString.Contains("spice3carddevice"))
                    {
                        if (DeviceDiscoveryServerProgram.CmdLineOptions.Verbose)
                        {
                            Console.WriteLine($"[{Task.CurrentId}] M-SEARCH from {ipAddr.ToString()} ...");
                            Console.WriteLine($"[{Task.CurrentId}] responding with {EepromManager.GetCardSerialNumber()} at {location}");
                        }

                        // The same reply goes to the requester's source endpoint three times in a
                        // row, so a querier can see duplicates.
                        uc.Send(responseData, responseData.Length, res.RemoteEndPoint);
                        uc.Send(responseData, responseData.Length, res.RemoteEndPoint);
                        uc.Send(responseData, responseData.Length, res.RemoteEndPoint);
                    }
                    else
                    {
                        // All other datagrams are dropped, and they are logged only with
                        // --alltraffic.
                        if (DeviceDiscoveryServerProgram.CmdLineOptions.AllTraffic)
                        {
                            Console.WriteLine($"[{Task.CurrentId}] from {ipAddr.ToString()} ...");
                            Console.WriteLine("{0}", resString);
                        }
                    }
                    }
                    catch (SocketException e)
                    {
                        Console.WriteLine($"[{Task.CurrentId}] Responder.Run() caught: {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                // Any other exception ends this socket's loop for good, while the other sockets'
                // tasks keep running.
                Console.WriteLine("[{0}] Responder.Run() caught ...", Task.CurrentId);
                Console.WriteLine("{0}", e);
            }

            Console.WriteLine($"[{Task.CurrentId}] Responder.Run() finished.");
        }

        /// <summary>
        /// Exceptions from Stop are swallowed, so leaving the using block in Main never throws from
        /// here.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Stop();
            }
            catch(Exception)
            {}
        }
    }
}
