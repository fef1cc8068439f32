/*
 * Parses the command line, starts a Responder and then keeps the process alive until told to stop.
 * Under Mono it waits on Unix signals: SIGHUP restarts the responder, while SIGINT, SIGTERM,
 * SIGUSR1 and SIGUSR2 end the loop, after which leaving the using block disposes the responder and
 * stops its tasks. Elsewhere it sleeps forever. The static options object is shared with
 * Responder, which reads its Verbose and AllTraffic flags.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using Mono.Unix;
using Mono.Unix.Native;
using CommandLine;
using CommandLine.Text;
using System.Reflection;

namespace OBNELIN.SPICE3.UPnP {
    public static class DeviceDiscoveryServerProgram {

        /// <summary>
        /// True when the Mono runtime type can be found, which is how the code decides it is on the
        /// target.
        /// </summary>
        public static bool IsRunningOnTarget {
            get {
                return Type.GetType("Mono.Runtime") != null;
            }
        }

        /// <summary>
        /// Filled by ParseArguments in Main; Responder reads it, so parsing must happen before any
        /// Responder is built.
        /// </summary>
        public static CmdLineOptions cmdLineOptions { get; } = new CmdLineOptions();

        //
        // The main program
        // 

        private static void Main(string[] args) {

            // Fills cmdLineOptions; on false Main returns without starting anything.
            var argsValid = CommandLine.Parser.Default.ParseArguments(args, cmdLineOptions);
            if (argsValid == false) {
                return;
            }
            // else ...
            Console.WriteLine("{0} v{1}",
                Assembly.GetEntryAssembly().GetName().Name,
                Assembly.GetEntryAssembly().GetName().Version);

            if (cmdLineOptions.Verbose) {
                Console.WriteLine("Send SIGTERM to stop gracefully{0}.",
                    (IsRunningOnTarget ? ", or SIGHUP to restart" : ""));
            }
            try {
                using (var responder = new Responder()) {
                    responder.Start();
                    if (IsRunningOnTarget) {
                        UnixSignal sigHup = new UnixSignal(Signum.SIGHUP);
                        UnixSignal sigInt = new UnixSignal(Signum.SIGINT);
                        UnixSignal sigTerm = new UnixSignal(Signum.SIGTERM);
                        UnixSignal sigUser1 = new UnixSignal(Signum.SIGUSR1);
                        UnixSignal sigUser2 = new UnixSignal(Signum.SIGUSR2);
                        UnixSignal[] sigs = {
                            sigHup,
                            sigInt,
                            sigTerm,
                            sigUser1,
                            sigUser2
                        };
                        var running = true;
                        while (running == true) {
                            if (cmdLineOptions.Verbose) {
                                Console.WriteLine("Waiting on signals ...");
                            }
                            // WaitAny returns the index into sigs of the signal that arrived, so
                            // the array order fixes that index 0 means SIGHUP; an index outside
                            // the array is ignored and the loop waits again.
                            int signal = UnixSignal.WaitAny(sigs);
                            if ((signal >= 0) && (signal < sigs.Length)) {
                                if (signal == 0) { // SIGHUP
                                    if (cmdLineOptions.Verbose) {
                                        Console.WriteLine("{0}: Restarting on {1}",
                                            Assembly.GetEntryAssembly().GetName().Name, sigs[signal].Signum.ToString());
                                    }
                                    // Stops and waits for all listening tasks, then enumerates the
                                    // interfaces again and binds fresh sockets.
                                    responder.Restart();
                                } else {
                                    Console.WriteLine("{0}: Dying gracefully of {1}",
                                        Assembly.GetEntryAssembly().GetName().Name, sigs[signal].Signum.ToString());
                                    running = false;
                                }
                            }
                        }
                    } else {
                        Console.WriteLine("Not running on Mono platform! Blocking with infinite Sleep: send SIGTERM to terminate.");
                        // Blocks this thread indefinitely while the listening tasks keep answering
                        // on pool threads.
                        Thread.Sleep(-1);
                    }
                }
            } catch (AggregateException e) {
                // Only AggregateException is caught here.
                Console.WriteLine("Main() caught ...");
                Console.WriteLine(e);
            }
        }
    }
}
