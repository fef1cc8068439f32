/*
 * Builds a throwaway card environment and drives SPICE3DeviceUpdater against it. The environment
 * is a file tree made by make-card.sh, the web interface process on a free loopback port, and a
 * socat TLS front that forwards to that port. Card tracks each process it starts, and Dispose
 * kills them all and deletes the temporary root, so each test wraps the card in using. The first
 * test reads the version, runs a good and a broken update, and checks the Progress and Completed
 * events against the progress file the card writes. The second checks that a wrong password fails
 * both calls and uploads nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using OBNELIN.ProductInstaller;
using Xunit;

namespace OBNELIN.DeviceUpdater.SPICE3.Tests
{
    /// <summary>
    /// The web interface (024, built beside) on a stand-in card made by make-card.sh, behind the
    /// card's TLS front (socat here), both on free loopback ports.
    /// </summary>
    public sealed class Card : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder per card. make-card.sh builds the card's file tree in it, the
        /// web interface runs with it as SPICE3_HW_ROOT, and Dispose deletes it recursively.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every process started through Start, plus the process whose id make-card.sh
        /// prints; Dispose kills each of them.
        /// </summary>
        readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// The port the TLS front listens on, chosen when the card is built; Device hands it to the
        /// updater as the card's port.
        /// </summary>
        public readonly int TlsPort = FreePort();

        public Card()
        {
            // Walks up from the test output folder, one parent at a time, until it finds a folder
            // holding stubs/spice3-card/make-card.sh; that folder is the root used for the script
            // and the web interface build.
            var repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "stubs/spice3-card/make-card.sh"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            // A test output path containing /Release/ loads the Release build of the web
            // interface; any other path loads the Debug build.
            var config = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            // make-card.sh gets the card root as its argument. Its first output line is read as a
            // process id, which is parsed and tracked at the end of the constructor so Dispose
            // kills that process too.
            var pid = Start("bash", $"{repo}/stubs/spice3-card/make-card.sh {Root}", null).StandardOutput.ReadLine();
            // The plain HTTP port of the web interface; only the TLS front connects to it
            // directly.
            int port = FreePort();
            var web = Start("dotnet", $"{repo}/OBNELIN.SPICE3.Webinterface/bin/{config}/net10.0/OBNELIN.SPICE3.Webinterface.dll -p {port}", Root);
            // Blocks until the web interface writes its first output line, then the port is
            // polled.
            web.StandardOutput.ReadLine();
            // Polls up to 100 times at 100 ms intervals, so it waits about ten seconds at most.
            for (int i = 0; i < 100 && !Listening(port); i++) System.Threading.Thread.Sleep(100);
            // Makes a one-day self-signed localhost certificate with an unencrypted key (-nodes),
            // and waits for openssl to exit before the files are used.
            Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Root}/tls.pem -out {Root}/tls.crt -days 1 -subj /CN=localhost", null).WaitForExit();
            // socat's cert option takes one file holding both key and certificate, so the
            // certificate is appended to the key file.
            File.AppendAllText($"{Root}/tls.pem", File.ReadAllText($"{Root}/tls.crt"));
            Start("socat", $"OPENSSL-LISTEN:{TlsPort},bind=127.0.0.1,reuseaddr,fork,cert={Root}/tls.pem,verify=0 TCP:127.0.0.1:{port}", null);
            // Gives socat up to 50 tries at 100 ms intervals, about five seconds, to start
            // listening.
            for (int i = 0; i < 50 && !Listening(TlsPort); i++) System.Threading.Thread.Sleep(100);
            // The process's first TLS connection sets up Mono's TLS stack: done here, outside the updater's own timeouts.
            using (var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true }) { Timeout = TimeSpan.FromSeconds(60) })
                try { http.GetAsync($"https://127.0.0.1:{TlsPort}/").Wait(); } catch (AggregateException) { }
            processes.Add(Process.GetProcessById(int.Parse(pid)));
        }

        /// <summary>
        /// Starts a process with stdout and stderr redirected and tracks it for Dispose. A non-null
        /// hwRoot sets SPICE3_HW_ROOT and puts hwRoot/usr/bin before the inherited PATH, so
        /// commands resolve to the card's copies first; null keeps the inherited environment.
        /// </summary>
        Process Start(string file, string args, string hwRoot)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (hwRoot != null) info.EnvironmentVariables["SPICE3_HW_ROOT"] = hwRoot;
            if (hwRoot != null) info.EnvironmentVariables["PATH"] = $"{hwRoot}/usr/bin:{Environment.GetEnvironmentVariable("PATH")}";
            var p = Process.Start(info);
            processes.Add(p);
            return p;
        }

        static int FreePort()
        {
            // Binding to port 0 makes the OS assign a free loopback port, which is read and
            // released at once.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>The card as the installer hands it to the updater: address, port and serial from a setting.</summary>
        public Device Device(string password) => new Device
        {
            ID = "SN312345",
            Description = "SPICE3: SerialNumber SN312345",
            Properties = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string> { { "IP", "127.0.0.1" }, { "Port", TlsPort.ToString() } }),
            Username = "spice3",
            Password = password,
        };

        public void Dispose()
        {
            // Failures to kill are ignored, for example a process that has already exited, so the
            // root folder is still deleted.
            foreach (var p in processes) { try { p.Kill(); } catch (Exception) { } }
            Directory.Delete(Root, true);
        }
    }

    public class UpdaterTests
    {
        [Fact]
        public void UpdaterFollowsTheCardsProgressToTheUpdatesEnd()
        {
            using (var card = new Card())
            {
                // The archive holds one rootfs.img, and its name carries version 1.38.3, which the
                // second RetrieveVersion expects.
                var image = Path.Combine(card.Root, "update-spice3-1.38.3.tar.bz2");
                File.WriteAllText(card.Root + "/rootfs.img", "firmware");
                // tar packs rootfs.img from the card root into a bzip2 archive, and the test waits
                // for it to exit before updating.
                Process.Start("tar", $"-cjf {image} -C {card.Root} rootfs.img").WaitForExit();
                var updater = new SPICE3DeviceUpdater();
                var progress = new List<int>();
                var completed = new List<CompletedEventArgs>();
                // Read inside the Completed handler, so the test sees the value the card had
                // written at the moment the update was reported finished.
                var progressFile = card.Root + "/opt/OBNELIN/SPICE3/lib/Content/update.txt";
                var progressAtEnd = new List<string>();
                updater.Progress += (s, e) => progress.Add(e.Progress);
                updater.Completed += (s, e) => { completed.Add(e); progressAtEnd.Add(File.ReadAllText(progressFile).Trim()); };
                var devices = new[] { card.Device("obnelin") };

                updater.RetrieveVersion(devices);
                Assert.Equal("1.38.2", devices[0].Version.ToString());

                updater.Update(devices, image);
                // Exactly one Completed event is expected for this update; on failure its
                // ErrorMessage becomes the assertion message.
                Assert.True(completed.Single().Success, completed.Single().ErrorMessage);
                Assert.Equal("100", progressAtEnd.Single());
                // upload 0, uploaded 5, then the update daemon's steps as the card serves them
                Assert.Equal(new[] { 0, 5 }, progress.Take(2));
                // Assert.Subset checks that every later value is one of the daemon's steps 1, 20,
                // 40, 60, 80 or 100, in any order and with repeats allowed.
                Assert.Subset(new HashSet<int> { 1, 20, 40, 60, 80, 100 }, new HashSet<int>(progress.Skip(2)));
                Assert.Equal(100, progress.Last());
                updater.RetrieveVersion(devices);
                Assert.Equal("1.38.3", devices[0].Version.ToString());

                // Three bytes that are no archive: the card's update fails, Completed reports
                // "Update failed" and the progress file ends at -1.
                File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
                updater.Update(devices, image);
                Assert.Equal("Update failed", completed.Last().ErrorMessage);
                Assert.Equal("-1", progressAtEnd.Last());
            }
        }

        [Fact]
        public void WrongPasswordReportsLoginFailedAndUploadsNothing()
        {
            using (var card = new Card())
            {
                var image = Path.Combine(card.Root, "update-spice3-1.38.3.tar.bz2");
                File.WriteAllBytes(image, new byte[] { 1 });
                var updater = new SPICE3DeviceUpdater();
                var completed = new List<CompletedEventArgs>();
                updater.Completed += (s, e) => completed.Add(e);
                var devices = new[] { card.Device("wrong") };

                // With the wrong password, both calls report a login failure, the version stays
                // empty and var/updates has no files.
                updater.RetrieveVersion(devices);
                updater.Update(devices, image);
                Assert.Equal(new[] { "Login failed.", "Login failed." }, completed.Select(c => c.ErrorMessage));
                Assert.Equal("", devices[0].Version.ToString());
                Assert.Empty(Directory.GetFiles(card.Root + "/var/updates"));
            }
        }
    }
}
