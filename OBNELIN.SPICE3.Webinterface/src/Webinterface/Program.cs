/*
 * Parses the command-line options and, only when they parse, serves the web interface on localhost
 * at the given port until Ctrl+C or process exit sets the wait handle, then disposes the host.
 */
using System;
using System.Threading;
using CommandLine;
using Nancy.Hosting.Self;

namespace OBNELIN.SPICE3.Webinterface
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Parser.Default.ParseArguments<CmdLineOptions>(args).WithParsed(options =>
            {
                using (var host = new NancyHost(new Bootstrapper(), new Uri($"http://localhost:{options.PortNumber}")))
                {
                    var exit = new ManualResetEvent(false);
                    // Setting Cancel stops Ctrl+C from killing the process, so the wait returns
                    // and the using block disposes the host.
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; exit.Set(); };
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => exit.Set();
                    host.Start();
                    Console.WriteLine("SP-ICE-3 webinterface is running on port {0}.", options.PortNumber);
                    if (options.Verbose) Console.WriteLine("Serving views and content from {0}.", AppContext.BaseDirectory);
                    exit.WaitOne();
                }
            });
        }
    }
}
