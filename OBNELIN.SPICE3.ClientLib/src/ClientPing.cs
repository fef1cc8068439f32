using OBNELIN.MsgPack.Rpc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// Client card discovery by ICMP ping
    /// </summary>
    internal class ClientPing
    {
        /// <summary>
        /// Both serial bounds are inclusive; each serial gives four candidates, IPv4 and IPv6 for
        /// both installed and built-in cards.
        /// </summary>
        internal static CardInfo[] Discover(int fromSerialNumber, 
                                            int toSerialNumber,
                                            int repetitions,
                                            int pingTimeoutMs,
                                            int maxNumAddressesToPingInParallel)
        {
            byte[] pingBuffer = System.Text.Encoding.ASCII.GetBytes("Ping for OBNELIN SP-ICE-3 Cards");
            var addressesToPing = new List<IPAddress>();

            // Find all potentially relevant card IPs for the serial numbers
            // and all resulting IPv6 and IPv4 candidates
            for (int sn = fromSerialNumber; sn <= toSerialNumber; sn++) {
                addressesToPing.Add(IPCalc.SerialNumberToAddress(sn, isIPv6: false, isEth1: false)); // IPv4 installed card
                addressesToPing.Add(IPCalc.SerialNumberToAddress(sn, isIPv6: true, isEth1: false));  // IPv6 installed card
                addressesToPing.Add(IPCalc.SerialNumberToAddress(sn, isIPv6: false, isEth1: true));  // IPv4 builtIn card
                addressesToPing.Add(IPCalc.SerialNumberToAddress(sn, isIPv6: true, isEth1: true));   // IPv6 builtIn card
            }

            // Only a few IP addresses can be pinged at a time. Otherwise timeouts may happen.
            int numIps = addressesToPing.Count;
            var hitAddresses = new List<IPAddress>();
            var pings = new List<Task<PingReply>>(maxNumAddressesToPingInParallel);
            for (int l = 0; l < repetitions; l++) {
                // Pings go out in batches of at most maxNumAddressesToPingInParallel, e.g. 1500
                // addresses with a batch of 1000 gives batches of 1000 and 500.
                for (int j = 0; j < numIps; j += maxNumAddressesToPingInParallel) {
                    pings.Clear();
                    pings.AddRange(addressesToPing.Skip(j).Take(maxNumAddressesToPingInParallel).Select(async (ip) => {
                        // The Ping object is disposed only after the awaited reply, because the
                        // using block wraps the await.
                        using (var ping = new Ping()) {
                            return await ping.SendPingAsync(ip, pingTimeoutMs, pingBuffer);
                        }
                    }));

                    // Each batch waits at most 5 s; pings not finished by then are skipped, not
                    // awaited.
                    try {
                        Task.WaitAll(pings.ToArray(), TimeSpan.FromSeconds(5));
                    } catch (AggregateException) {
                        // Failed pings are skipped below.
                    }

                    // Connect to all cards that responded
                    var numResponses = 0;
                    foreach (var r in pings.Where(pt => pt.Status == TaskStatus.RanToCompletion).Select(pt => pt.Result)) {
                        ++numResponses;
                        if (r.Status == IPStatus.Success) {
                            IPAddress cardIp = r.Address;
                            hitAddresses.Add(cardIp);
                        }
                    }
                }

                // If a card was dicovered, we don't need to ping it again
                foreach (IPAddress cardIp in (hitAddresses)) {
                    // Addresses that answered are removed so later repetitions only retry silent
                    // ones.
                    addressesToPing.Remove(cardIp);
                }
            }

            // Query the serial numbers of all cards that have been found
            var cardInfos = new List<CardInfo>();
            // One address may answer in several repetitions, so duplicates are removed before
            // connecting.
            foreach (var address in hitAddresses.Distinct()) {
                try {
                    using (var client = new ClientAPI(address.ToString(), ClientAPI.DefaultPort)) {
                        int newSn;
                        string serialNumber = client.System.GetCardSerialNumber();
                        // Only serials that are numeric after removing "SP3" are kept; cards that
                        // fail to connect are skipped.
                        if (int.TryParse(serialNumber.Replace("SP3", ""), out newSn)) {
                            cardInfos.Add(new CardInfo(
                                address,
                                serialNumber));
                        }
                    }
                } catch (Exception) {
                    // Something failed. Card probably not really connected. Ignore it.
                    continue;
                }
            }

            return cardInfos.ToArray();
        }
    }
}
