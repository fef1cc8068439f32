/*
 * Command-line options parsed by the CommandLine library: -v/--verbose (default off) and -p/--port
 * for the server port (default 80).
 */
using CommandLine;

namespace OBNELIN.SPICE3.Webinterface
{
    internal class CmdLineOptions
    {
        [Option('v', "verbose", Default = false, HelpText = @"Output lots of diagnostic messages.")]
        public bool Verbose { get; set; }

        [Option('p', "port", Default = 80, HelpText = @"Port Number of the server.")]
        public int PortNumber { get; set; }
    }
}
