/*
 * Finds card devices on the local network with SSDP-style M-SEARCH requests and collects each
 * card's address and serial number from the replies. Discover opens one UDP socket per unicast
 * address on every usable interface and starts a listener task for each before any request is
 * sent. It then multicasts the search on both the UPnP and the card port and waits for all
 * listeners. The sockets are shared between the sending thread and the listener tasks and are
 * disposed only after every task has finished or an exception leaves Discover.
 */
using NLog;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace OBNELIN.SPICE3.ClientLib
{
    internal class ClientUPnP
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Per-address state shared by Discover, which fills and sends through it, and by the
        /// discover task that receives on the same socket.
        /// </summary>
        private class MsearchArgs
        {
            public String Name { get; set; }
            public IPAddress LocalAddress { get; set; }
            public IPEndPoint LocalEndPoint { get; set; }
            public Boolean IsIPv6 { get { return LocalAddress.AddressFamily == AddressFamily.InterNetworkV6; } }
            public Socket Socket { get; set; }
            /// <summary>
            /// Listening budget in milliseconds for the whole receive loop, not for a single
            /// Receive call.
            /// </summary>
            public int TotalListenTime { get; set; }
            public Task<List<CardInfo>> Task { get; set; }
        }

        const Int32 Spice3MulticastPortNumber = 1909;
        const Int32 UpnpMulticastPortNumber = 1900;

        /// <summary>
        /// Receives replies until TotalListenTime runs out and turns each parsable reply into a
        /// CardInfo; replies are not deduplicated here.
        /// </summary>
        static List<CardInfo> discover(MsearchArgs args)
        {
            var cards = new List<CardInfo>();
            var socket = args.Socket;
            _log.Debug("Listening on IF '{0}' via {1}...", args.Name, args.LocalEndPoint);

            //Receive response
            byte[] responseBuffer = new byte[1000];
            var startTime = DateTime.Now;
            while ((true))
            {
                // The timeout shrinks with each pass, so the loop ends near the budget: with 9000
                // ms total and 3200 ms already gone, the next Receive waits at most 5800 ms.
                var rcvTimeout = args.TotalListenTime - (int)DateTime.Now.Subtract(startTime).TotalMilliseconds;
                if (rcvTimeout <= 0) break;

                int count = 0;
                try
                {
                    socket.ReceiveTimeout = rcvTimeout;
                    count = socket.Receive(responseBuffer);
                }
                catch (SocketException) { }

                if (count > 0)
                {
                    StreamReader response = new StreamReader(new MemoryStream(responseBuffer, 0, count), Encoding.UTF8);

                    Uri location = null;
                    string serialNumber = "";
                    try
                    {
                        string line;
                        while ((line = response.ReadLine()) != null)
                        {
                            if (line.StartsWith("LOCATION:"))
                            {   //eg.: LOCATION: URL : eg.: http://192.168.54.1:47260/
                                location = new Uri(line.Replace("LOCATION:", "").Trim());
                            }
                            else if (line.StartsWith("USN:"))
                            {   //This is used as 'unique' identifier.
                                // Takes the USN text before "::" and keeps what follows its last
                                // '-': for "USN: uuid:a-b-1234::urn:..." the serial becomes
                                // "1234". A USN without "::" makes Substring throw, and the reply
                                // is dropped by the catch below.
                                var usn = line.Substring(0, line.IndexOf("::"));
                                serialNumber = usn.Substring(usn.LastIndexOf('-') + 1);
                            }
                        }

                        // If no LOCATION line was seen, location is still null here, and the
                        // resulting exception is caught and logged as an unparsable reply.
                        IPAddress addr = IPAddress.Parse(location.Host);
                        
                        //If the client is setup for IPv6 and the address is link-local type, set scoping ID of the address. 
                        //Otherwise trying to reuse the address results in "bad address" errors.
                        if (args.LocalAddress.AddressFamily == AddressFamily.InterNetworkV6 && addr.IsIPv6LinkLocal)
                        {
                            addr.ScopeId = args.LocalAddress.ScopeId;
                        }

                        // Cards are reported only on a socket of their own address family, so a
                        // card is never returned with an address that this interface's socket
                        // could not reach.
                        if (addr.AddressFamily == args.LocalAddress.AddressFamily) 
                        { 
                            cards.Add(new CardInfo(addr, serialNumber));
                        }
                        else
                        {
                            _log.Warn("Ignoring Spice3Card {0} on IF '{2}' via {1} since the card's and interface's address families do not match", serialNumber, args.LocalEndPoint, args.Name);
                        }
                    }
                    catch (Exception ex) { _log.Warn(ex, "Ignoring UPnP response since the card info cannot be parsed."); }
                }
            }
            return cards;
        }

        /// <summary>
        /// Returns the discovered cards with duplicate IPs removed and the rest sorted by serial
        /// number; the call blocks for about nine seconds while the requests are repeated and the
        /// listeners run.
        /// </summary>
        internal static CardInfo[] Discover()
        {
            var args = new List<MsearchArgs>();

            try
            {
                //Collect all relevant interfaces
                foreach (var i in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback, receive-only, down and non-multicast interfaces cannot take part
                    // in a multicast search and are skipped.
                    if ((i.NetworkInterfaceType == NetworkInterfaceType.Loopback) ||
                        (i.IsReceiveOnly) ||
                        (i.OperationalStatus != OperationalStatus.Up) ||
                        (!i.SupportsMulticast))
                    {
                        continue;
                    }

                    foreach (IPAddress addr in i.GetIPProperties().UnicastAddresses.Select(n => n.Address))
                    {
                        //Construct ep with any port so we can get local ep.
                        IPEndPoint ep = new IPEndPoint(addr, 0);

                        Socket socket = new Socket(ep.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

                        // Binding to port 0 lets the system pick a free port, so replies come back
                        // to this socket's own endpoint.
                        socket.Bind(ep);

                        var ma = new MsearchArgs
                        {
                            Name = i.Name,
                            LocalAddress = addr,
                            LocalEndPoint = ep,
                            Socket = socket,
                            TotalListenTime = 9000,
                        };
                        // The listener starts before any request goes out, so early replies are
                        // not missed.
                        ma.Task = new Task<List<CardInfo>>(() => discover(ma));
                        ma.Task.Start();

                        args.Add(ma);
                    }
                }

                //Send the msearch request
                for (int i = 3; --i >= 0;)
                {
                    foreach (var a in args)
                    {
                        string mcastIp = ((a.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6) ? "[FF02::C]" : "239.255.255.250");
                        foreach (int port in new int[] { UpnpMulticastPortNumber, Spice3MulticastPortNumber })
                        {
                            IPEndPoint multicastEndPoint = new IPEndPoint(IPAddress.Parse(mcastIp), port);

                            const Int32 mx = 3;
                            String request = "M-SEARCH * HTTP/1.1\r\n"
                                        + String.Format("HOST:{0}:{1}\r\n", mcastIp, port)
                                        + "MAN:\"ssdp:discover\"\r\n"
                                        + "ST:urn:schemas-upnp-obnelin-de:device:spice3carddevice:1\r\n"
                                        + String.Format("MX:{0}\r\n", mx)
                                        + "\r\n";

                            //Send request (3 times because of possibility of UDP to fail)
                            for (int j = 3; --j >= 0;)
                            {
                                a.Socket.SendTo(Encoding.UTF8.GetBytes(request), SocketFlags.DontRoute, multicastEndPoint);
                            }
                        }
                    }
                    Thread.Sleep(3000);
                }

                //Concurrent listen
                var tasks = args.Select(n => n.Task).ToArray();
                Task.WaitAll(tasks);

                // When several interfaces see the same card, GroupBy on IP keeps the first entry,
                // which follows the order of args.
                return args.SelectMany(n => n.Task.Result).GroupBy(ci => ci.IP).Select(g => g.First()).OrderBy(ci => ci.SerialNumber).ToArray();
            }
            finally
            {
                foreach (var s in args.Select(n => n.Socket))
                {
                    s.Dispose();
                }
            }

        }
    }
}
