/*
 * Runs the JIT helper program against an RTB server process, started on a free loopback port over
 * a generated card tree. It then checks the helper's exit code, the list ids it prints, and that
 * the card's scanner config no longer holds the helper's field size. A second test runs the helper
 * with no server on the port and expects its connection error in the output. Paths to the helper,
 * the server and the card script come from assembly metadata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace OBNELIN.SPICE3.RTBJITHelper.Tests
{
    public class JitHelperTests
    {
        static string Setting(string key) =>
            typeof(JitHelperTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped again so the server
            // or the helper can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Runs the JIT helper as a user starts it; returns its exit code and console output.</summary>
        static (int, string) RunJitHelper(int port)
        {
            var psi = new ProcessStartInfo("dotnet", new[] { Setting("JitHelper"), "-a", "127.0.0.1", "-p", port.ToString() })
            { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(Setting("JitHelper")) };
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // helper.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Fact]
        public void UploadsAndRunsTheJitListsThenResetsTheCard()
        {
            string root = Path.Combine(Path.GetTempPath(), "spice3-jit-" + Guid.NewGuid().ToString("N"));
            int responderPid;
            using (var make = Process.Start(new ProcessStartInfo("bash", new[] { Setting("MakeCard"), root }) { RedirectStandardOutput = true }))
            {
                // The card script prints the responder's process id, which the cleanup kills.
                responderPid = int.Parse(make.StandardOutput.ReadToEnd().Trim());
                make.WaitForExit();
            }
            int port = FreePort();
            var psi = new ProcessStartInfo("dotnet", new[] { Setting("RtbServer"), "-p", port.ToString() })
            { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(Setting("RtbServer")) };
            psi.Environment["SPICE3_HW_ROOT"] = root;
            var listening = new ManualResetEventSlim();
            var server = Process.Start(psi);
            // The handler is attached before BeginOutputReadLine, so no line is missed.
            server.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("Listening for connections")) listening.Set(); };
            server.BeginOutputReadLine();
            try
            {
                Assert.True(listening.Wait(60000), "the RTB server did not start listening");

                var (exitCode, output) = RunJitHelper(port);

                Assert.Equal(0, exitCode);
                // 997 is the callee of 996: it runs through the caller, which waits for both to go idle.
                foreach (int listId in Enumerable.Range(990, 11).Where(id => id != 997))
                    Assert.Contains($"({listId})", output);
                Assert.DoesNotContain("not idle", output);
                Assert.DoesNotContain("Ignoring error", output);
                Assert.DoesNotContain("fatal exception", output);
                // The helper's field size (499885.58 um) is gone again: the card was reset to its defaults.
                Assert.DoesNotContain("499885", File.ReadAllText(Path.Combine(root, "home", "spice3", "spice3app", "ScannerConfig.json")));
            }
            finally
            {
                // Cleanup stops the server first, then the responder, then deletes the tree.
                server.Kill();
                server.WaitForExit();
                Process.GetProcessById(responderPid).Kill();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ReportsTheConnectionFailureWhenNoServerListens()
        {
            int port = FreePort();
            var (exitCode, output) = RunJitHelper(port);

            // The helper exits with 0 even when it cannot connect; the failure shows only in its
            // output.
            Assert.Equal(0, exitCode);
            Assert.Contains($"fatal exception:  System.ApplicationException: Error: Cannot open connection to 127.0.0.1/{port}", output);
        }
    }
}
