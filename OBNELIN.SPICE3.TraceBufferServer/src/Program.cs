using System;
using OBNELIN.SPICE3.Driver;
using System.Net.Sockets;
using OBNELIN.SPICE3.TraceBuffer;
using System.Threading;


using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OBNELIN.SPICE3.TraceBuffer
{
    class Program
    {
        // Lock object used to wait for the termination request.
        private static object _lock = new object();

        // Flag indicating a termination request.
        private static bool _terminated = false;

        static void Main()
        {
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            // .NET raises no ProcessExit on SIGTERM: the signal requests the same stop, once.
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                AppDomain.CurrentDomain.ProcessExit -= CurrentDomain_ProcessExit;
                CurrentDomain_ProcessExit(context, EventArgs.Empty);
            });
            using (var tbs = new TraceBufferServer(9495))
            {
                lock (_lock)
                {
                    // Block until the ProcessExit handler requests termination.
                    while (!_terminated)
                        Monitor.Wait(_lock);
                }
                // tbs.Dispose(); will be called at here.
            }
            Console.WriteLine("TraceBufferServer terminated.");
        }
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Console.WriteLine("Requesting Stop.");
            lock (_lock)
            {
                _terminated = true;
                Monitor.PulseAll(_lock);
            }
        }
    }
}
