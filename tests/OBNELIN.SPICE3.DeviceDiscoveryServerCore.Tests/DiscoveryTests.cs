/*
 * Checks that ClientAPI.Discover finds a responder process running against a generated card tree,
 * and finds nothing once that process is killed. The whole test runs on a thread that has moved
 * into a new network namespace with two linked veth interfaces, so the responder it starts
 * inherits that namespace. Paths to the card script and to the responder come from assembly
 * metadata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using OBNELIN.SPICE3.ClientLib;
using Xunit;

namespace OBNELIN.SPICE3.DeviceDiscoveryServerCore.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// unshare is called straight from the C library; CLONE_NEWNET asks it for a new network
        /// namespace for the calling thread only.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int unshare(int flags);

        const int CLONE_NEWNET = 0x40000000;

        /// <summary>
        /// Single throws when the key is absent or present more than once.
        /// </summary>
        static string Setting(string key) =>
            typeof(DiscoveryTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        static void Sh(string script)
        {
            // Waits for the shell and fails the test on any non-zero exit code.
            using (var p = Process.Start("sh", new[] { "-c", script })) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        }

        /// <summary>
        /// Runs on its own thread in a network namespace of its own (a veth pair and nothing else), so the
        /// multicast search never leaves this machine; processes started from this thread share it.
        /// </summary>
        static void InPrivateNetwork(Action body)
        {
            Exception failure = null;
            var t = new Thread(() =>
            {
                try
                {
                    Assert.Equal(0, unshare(CLONE_NEWNET));
                    // Setting accept_dad=0 turns off IPv6 duplicate address detection for
                    // interfaces made after it, so v0 and v1 get usable link-local addresses at
                    // once.
                    Sh("ip link set lo up && sysctl -qw net.ipv6.conf.default.accept_dad=0 && " +
                       "ip link add v0 type veth peer name v1 && ip link set v0 up && ip link set v1 up");
                    body();
                }
                catch (Exception e) { failure = e; }
            });
            t.Start();
            t.Join();
            // Rethrows on the caller's thread with the original stack trace, so xUnit reports the
            // failure from inside the namespace.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        [Fact]
        public void DiscoverFindsTheRunningResponderAndNoneOnceItStops()
        {
            InPrivateNetwork(() =>
            {
                string root = Path.Combine(Path.GetTempPath(), "spice3-discovery-" + Guid.NewGuid().ToString("N"));
                Sh($"bash '{Setting("MakeCard")}' '{root}' > /dev/null");
                try
                {
                    // The serial is the first line of SN.txt in the generated tree, and every
                    // discovered card must report it.
                    string serial = File.ReadAllLines(Path.Combine(root, "tmp", "eeprom", "SN.txt"))[0];
                    var psi = new ProcessStartInfo("dotnet", new[] { Setting("Responder") }) { RedirectStandardOutput = true };
                    psi.Environment["SPICE3_HW_ROOT"] = root;
                    using (var responder = Process.Start(psi))
                    {
                        try
                        {
                            // One receive loop for each interface with an address of the family: IPv6 on v0 and v1.
                            for (int listening = 0; listening < 2;)
                                if (responder.StandardOutput.ReadLine().Contains("listening")) listening++;

                            var cards = ClientAPI.Discover();
                            Assert.NotEmpty(cards);
                            Assert.All(cards, c => Assert.Equal(serial, c.SerialNumber));
                        }
                        finally
                        {
                            responder.Kill();
                            // Waiting for exit makes sure the responder no longer answers before
                            // the second search.
                            responder.WaitForExit();
                        }
                    }
                    Assert.Empty(ClientAPI.Discover());
                }
                finally
                {
                    Directory.Delete(root, true);
                }
            });
        }
    }
}
