using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using CommandLine;
using Mono.Unix;
using Mono.Unix.Native;
using OBNELIN.SPICE3.Card;

namespace OBNELIN.SPICE3.DeviceDiscoveryServerCore
{  
    public static class DeviceDiscoveryServerProgram
    {
        public static CmdLineOptions CmdLineOptions { get; set; } = new CmdLineOptions();
        /// <summary>
        /// Null until first asked, then fixed for the process lifetime.
        /// </summary>
        private static bool? _isRunningOnTarget;

        public static bool IsRunningOnTarget
        {
            get
            {
                if (!_isRunningOnTarget.HasValue)
                {
                    string frameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
                    Console.WriteLine($"FrameworkDescription = '{frameworkDescription}'");

                    string osProductName = RuntimeInformation.OSDescription;
                    Console.WriteLine($"OSDescription = '{osProductName}'");

                    // Milk this throughly on each platform we need to natively support.
                    _isRunningOnTarget = osProductName.ToLowerInvariant().Contains("linux") ||
                                         osProductName.Contains("SP-ICE-3 Card", StringComparison.InvariantCultureIgnoreCase);
                }

                return _isRunningOnTarget.Value;
            }
        }

        static void Main(string[] args)
        {
            // On parse failure CmdLineOptions keeps its defaults and the server still starts.
            Parser.Default.ParseArguments<CmdLineOptions>(args)
                    .WithNotParsed(errs => { Console.WriteLine($"FATAL: Could not parse command-line args: {string.Join(" ", args)}"); Console.WriteLine(String.Join("",errs) ?? ""); })
                    .WithParsed(opts => CmdLineOptions = opts);

            Console.WriteLine($"{Assembly.GetEntryAssembly().GetName().Name} v{Assembly.GetEntryAssembly().GetName().Version.ToString()}");
        
            if (CmdLineOptions.Verbose)
            {
                // IsRunningOnTarget is first evaluated here only in verbose mode, so its OS
                // logging shows up later otherwise.
                Console.WriteLine($"Send SIGTERM to stop gracefully{(IsRunningOnTarget ? ", or SIGHUP to restart" : "")}.");
            }

            try
            {
                using (Responder r = new Responder())
                {
                    // Start Discovery Server.
                    r.Start();

                    // Forever wait for signals and control the Discovery Server:
                    //    SIGHUP    1: restart
                    //    SIGINT    2: exit the loop and go home.
                    //    SIGTERM  15: exit the loop and go home.
                    //    SIGUSR1  10: exit the loop and go home.
                    //    SIGUSR2  12: exit the loop and go home.
                    //
                    // NB: Stopping from command-line.
                    //     If not stopping with 'service <name> stop' but manually with `kill` it is advisable to use
                    //     SIGTERM (15) on the daemon process id for graceful exit, causing exit but not restart.
                    //
                    // NB: Restarting.
                    //     If you want to manually restart without changing the state of your run-setup, better use 'service <name> restart' and not 'kill'.
                    //     That 'service' script is a test script and unmanaged by us.

                    if (IsRunningOnTarget)
                    {
                        // Order matters: WaitAny returns an index into this array, and index 0
                        // (SIGHUP) is the only one that restarts.
                        UnixSignal[] signals = new UnixSignal[]
                        {
                            new UnixSignal(Signum.SIGHUP),
                            new UnixSignal(Signum.SIGINT),
                            new UnixSignal(Signum.SIGTERM),
                            new UnixSignal(Signum.SIGUSR1),
                            new UnixSignal(Signum.SIGUSR2)
                        };

                        bool keepAlive = true;
                        while (keepAlive)
                        {
                            if (CmdLineOptions.Verbose) { Console.WriteLine($"Waiting on signals ..."); }
                            int signal = UnixSignal.WaitAny(signals);
                            // Any index outside the array is ignored and the loop waits again.
                            if (signal >= 0 && signal < signals.Length)
                            {
                                // A restart signal was received.
                                if (signal == 0)
                                {
                                    if (CmdLineOptions.Verbose) { Console.WriteLine($"{Assembly.GetEntryAssembly().GetName().Name}: Restarting on {signals[signal].Signum.ToString()}"); }
                                    // Restart re-enumerates the interfaces, so interfaces or
                                    // addresses that changed are picked up.
                                    r.Restart();
                                }
                                else // Any other signal in our list ends the loop.
                                {
                                    Console.WriteLine($"{Assembly.GetEntryAssembly().GetName().Name}: Dying gracefully of {signals[signal].Signum.ToString()}");
                                    // Leaving the loop ends the using block, whose Dispose calls
                                    // Stop to close all sockets.
                                    keepAlive = false;
                                }
                            }
                        }
                    }
                    else // for easier debugging in IDEs on dev host
                    {
                        Console.WriteLine("Not running on Mono platform! Blocking with infinite Sleep: send SIGTERM to terminate.");
                        // No signal is handled on this path; the process only ends when the OS
                        // kills it, so Dispose is never reached.
                        Thread.Sleep(-1);
                    }
                }
            }
            catch (AggregateException e)
            {
                // Only AggregateException is caught here; any other exception ends the process
                // unhandled.
                Console.WriteLine($"Main() caught ...");
                Console.WriteLine(e);
            }
        }
    }
}
