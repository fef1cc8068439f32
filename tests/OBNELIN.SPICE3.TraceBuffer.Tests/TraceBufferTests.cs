/*
 * Runs the trace buffer server as its own dotnet process on a card folder that make-card.sh builds
 * in a fresh temp directory, and drives it through TraceBufferClient on loopback. WithServer owns
 * that lifetime: it builds the card, starts the server with SPICE3_HW_ROOT set to the folder and
 * waits for its listening line. After the test it kills the server and the responder process the
 * script reported, then deletes the folder. Register reads a trace control register back from the
 * card folder, so tests can check what the server wrote to the card.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace OBNELIN.SPICE3.TraceBuffer.Tests
{
    public class TraceBufferTests
    {
        /// <summary>
        /// Script and server paths come from assembly metadata; Single throws unless exactly one
        /// attribute has the key.
        /// </summary>
        static string Setting(string key) =>
            typeof(TraceBufferTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        // The server (as a user starts it) on a stand-in card made by make-card.sh; the test gets the card's folder.
        static void WithServer(Action<string, Process> test)
        {
            string root = Path.Combine(Path.GetTempPath(), "spice3-trace-" + Guid.NewGuid().ToString("N"));
            int responderPid;
            // The script must print only the responder's PID; its output is read to the end before
            // waiting, and int.Parse fails on anything else.
            using (var make = Process.Start(new ProcessStartInfo("bash", new[] { Setting("MakeCard"), root }) { RedirectStandardOutput = true }))
            {
                responderPid = int.Parse(make.StandardOutput.ReadToEnd().Trim());
                make.WaitForExit();
            }
            var psi = new ProcessStartInfo("dotnet", new[] { Setting("TraceBufferServer") }) { RedirectStandardOutput = true };
            psi.Environment["SPICE3_HW_ROOT"] = root;
            var server = Process.Start(psi);
            try
            {
                // Lines before the ready line are discarded, so the client connects only once the
                // server listens.
                while (!server.StandardOutput.ReadLine().StartsWith("Listening for connections")) { }
                test(root, server);
            }
            finally
            {
                // The SIGTERM test ends the server itself, so only a server still running is
                // killed here.
                if (!server.HasExited) server.Kill();
                server.WaitForExit();
                Process.GetProcessById(responderPid).Kill();
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Takes the first line of tracebuffer_control{n}, the text after its first colon, and
        /// parses it as hex: a line "reg: 0000001F" gives 31.
        /// </summary>
        static uint Register(string root, int n) =>
            Convert.ToUInt32(File.ReadAllLines(Path.Combine(root, "sys/class/engine/engine/tracebuffer_control" + n))[0].Split(':')[1].Trim(), 16);

        [Fact]
        public void ClientSetsConfigStartsAndAcquiresTheSamplesOfTheCard() => WithServer((root, server) =>
        {
            using (var client = new TraceBufferClient("127.0.0.1"))
            {
                var config = new TraceBufferConfig();
                config.IOEvents.PortLaserOut0 = true;
                config.PositionEvents.Head0TxX = config.PositionEvents.Head0TxY = true;
                config.ControlEvents.Label = true;
                client.SetConfig(config);
                client.Start();
                var events = client.Acquire(1, 2);
                client.Stop();

                // One sample each for the two enabled head axes, with the values the card folder
                // provides.
                Assert.Equal(1000, events.Single(e => e.EventType == TraceEventType.Head0TxX).Value);
                Assert.Equal(2000, events.Single(e => e.EventType == TraceEventType.Head0TxY).Value);
                // A packed 1-bit word yields only its changes: the pulse's rising and falling edge, 16 ticks apart.
                var pulse = events.Where(e => e.EventType == TraceEventType.PortLaserOut0).ToArray();
                Assert.Equal(new[] { 1, 0 }, pulse.Select(e => e.Value));
                Assert.Equal(16UL, pulse[1].Timestamp - pulse[0].Timestamp);
                // Label is enabled, yet the test expects no Label events in this acquisition.
                Assert.DoesNotContain(events, e => e.EventType == TraceEventType.Label);
            }
        });

        [Fact]
        public void SetConfigFollowedAtOnceByStartKeepsTheConfiguration() => WithServer((root, server) =>
        {
            using (var client = new TraceBufferClient("127.0.0.1"))
            {
                // Start saves the configuration from the registers and restores it: each time the one set just before.
                for (int round = 0; round < 6; round++)
                {
                    var config = new TraceBufferConfig();
                    // Rounds alternate X-only and Y-only, so a restore of the previous round's
                    // setting would fail the comparison.
                    config.PositionEvents.Head0TxX = round % 2 == 0;
                    config.PositionEvents.Head0TxY = round % 2 == 1;
                    client.SetConfig(config);
                    client.Start();
                    // Compared as register values, the same form Register reads from the card.
                    Assert.Equal(config.PositionEvents.ToRegValue(), client.GetConfig().PositionEvents.ToRegValue());
                    client.Stop();
                }
            }
        });

        [Fact]
        public void SigtermEndsTheServerThroughItsStopPathWithTheTraceRegistersCleared() => WithServer((root, server) =>
        {
            using (var client = new TraceBufferClient("127.0.0.1"))
            {
                var config = new TraceBufferConfig();
                config.PositionEvents.Head0TxX = true;
                client.SetConfig(config);
                client.Start();
                // Start has written a non-zero value to register 1, which the stop path must
                // clear.
                Assert.NotEqual(0u, Register(root, 1));

                // Sent with the kill command: Process.Kill sends SIGKILL on Unix, which would skip
                // the server's termination handling.
                Process.Start("kill", new[] { "-TERM", server.Id.ToString() }).WaitForExit();
                Assert.True(server.WaitForExit(10000));
                // Output is read after exit, so the termination message must have been written
                // before the process ended.
                Assert.Contains("TraceBufferServer terminated.", server.StandardOutput.ReadToEnd());
                Assert.Equal(new[] { 0u, 0u }, new[] { Register(root, 1), Register(root, 3) });
            }
        });
    }
}
