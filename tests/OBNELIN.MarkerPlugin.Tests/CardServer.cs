/*
 * The constructor runs the make-card script, whose path comes from assembly metadata, and reads
 * the pid of a responder process that the script prints. It then picks a free loopback port and
 * starts the RTB server with dotnet and -p, working in the card root with SPICE3_HW_ROOT set. It
 * returns only once the port accepts a TCP connection. Connect opens a ClientAPI on that port.
 * Dispose kills the server and the responder, then deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Tests
{
    /// <summary>
    /// The RTB server (as a user starts it, with -p) on a stand-in card made by make-card.sh, on a free port of 127.0.0.1.
    /// </summary>
    public sealed class CardServer : IDisposable
    {
        /// <summary>
        /// Single throws if the metadata key is missing or appears more than once.
        /// </summary>
        static string Setting(string key) =>
            typeof(CardServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        public readonly string Root = Path.Combine(Path.GetTempPath(), "spice3-rtb-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly int _responderPid;
        readonly Process _server;

        public CardServer()
        {
            using (var make = Process.Start(new ProcessStartInfo("bash", $"\"{Setting("MakeCard")}\" \"{Root}\"") { RedirectStandardOutput = true, UseShellExecute = false }))
            {
                // The script's standard output must be just the pid; anything else makes int.Parse
                // throw.
                _responderPid = int.Parse(make.StandardOutput.ReadToEnd().Trim());
                make.WaitForExit();
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var psi = new ProcessStartInfo("dotnet", $"\"{Setting("RtbServer")}\" -p {Port}") { WorkingDirectory = Root, UseShellExecute = false };
            psi.EnvironmentVariables["SPICE3_HW_ROOT"] = Root;
            _server = Process.Start(psi);
            // Polls every 200 ms. The filter swallows refused connections only while 60 seconds
            // have not passed and the server is still running; after that, the SocketException
            // leaves the constructor.
            for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
            {
                try
                {
                    using (var probe = new TcpClient())
                    {
                        probe.Connect(IPAddress.Loopback, Port);
                        return;
                    }
                }
                catch (SocketException) when (DateTime.Now < until && !_server.HasExited) { }
            }
        }

        public ClientAPI Connect() => new ClientAPI("127.0.0.1", Port);

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            // The responder is a separate process, found by the pid the script printed.
            Process.GetProcessById(_responderPid).Kill();
            Directory.Delete(Root, true);
        }
    }
}
