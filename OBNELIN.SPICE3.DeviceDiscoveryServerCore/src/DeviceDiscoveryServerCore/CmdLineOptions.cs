/*
 * Command-line switches parsed at startup: verbose diagnostics, and logging of every received
 * datagram that is not a discovery request.
 */
using System;
using CommandLine;
using CommandLine.Text;

namespace OBNELIN.SPICE3.DeviceDiscoveryServerCore
{
    public class CmdLineOptions
    {
        [Option('v', "verbose", Default = false, HelpText = "Output lots of diagnostic messages.")]
        public Boolean Verbose { get; set; }

        [Option('a', "alltraffic", Default = false, HelpText = "Show *all* received packets.")]
        public Boolean AllTraffic { get; set; }
    }
}
