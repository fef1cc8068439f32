/*
 * Starts the web interface as its own dotnet process for each test, on a card folder built by
 * make-card.sh, and drives it over HTTP as a browser would. Card owns the folder, the program and
 * the responder process the script reports, and Dispose ends all three. Each test creates a Card
 * and logs in, then checks pages, posted forms, downloads or files the program wrote under Root.
 * SPICE3_HW_ROOT points the program at Root, and Root/usr/bin goes first on its PATH, so programs
 * it runs by name are looked up there first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace OBNELIN.SPICE3.Webinterface.Tests
{
    /// <summary>The web interface started as a program on a free port, on a stand-in card made by make-card.sh.</summary>
    public sealed class Card : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own card folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "webif-" + Guid.NewGuid().ToString("N"));
        readonly Process program;
        /// <summary>
        /// Kept as the script printed it, since it is only handed back to kill.
        /// </summary>
        readonly string responderPid;
        public readonly string Url;

        public Card()
        {
            // Walks up parent folders from the test output folder until one holds the card script.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/spice3-card/make-card.sh"))) dir = Path.GetDirectoryName(dir);
            // Run keeps only the first output line, which here is the responder's PID.
            responderPid = Run("bash", $"{dir}/stubs/spice3-card/make-card.sh {Root}").Trim();
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the program
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";
            // Runs the DLL from the test output folder, so the web interface must be built into
            // it.
            var start = new ProcessStartInfo("dotnet", $"OBNELIN.SPICE3.Webinterface.dll -p {port}") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
            start.Environment["SPICE3_HW_ROOT"] = Root;
            start.Environment["PATH"] = $"{Root}/usr/bin:{Environment.GetEnvironmentVariable("PATH")}";
            program = Process.Start(start);
            // Blocks until the program's first output line, so requests are sent only after it has
            // started; the line's text is not checked.
            program.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Returns only the first line of standard output, then waits for the process to exit.
        /// </summary>
        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true });
            var output = p.StandardOutput.ReadLine();
            p.WaitForExit();
            return output;
        }

        /// <summary>
        /// A fresh cookie container per client keeps the login session across requests and apart
        /// from other clients.
        /// </summary>
        public HttpClient Client() => new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };

        /// <summary>Posts the login form; returns the path the browser ends on.</summary>
        public static string Login(HttpClient client, string user, string password)
        {
            // HttpClientHandler follows redirects by default, so RequestMessage holds the final
            // URL and its path tells whether the login was accepted.
            var response = client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = user, ["Password"] = password })).Result;
            return response.RequestMessage.RequestUri.AbsolutePath;
        }

        /// <summary>
        /// Blocks on the request and returns the response body as text.
        /// </summary>
        public static string Post(HttpClient client, string path, Dictionary<string, string> form) =>
            client.PostAsync(path, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;

        public void Dispose()
        {
            program.Kill();
            // kill with a bare PID sends SIGTERM to the responder process.
            Run("kill", responderPid);
            Directory.Delete(Root, true);
        }
    }

    public class WebinterfaceTests
    {
        [Fact]
        public void WrongPasswordIsRefusedAndTheRightOneOpensTheSecurePages()
        {
            using var card = new Card();
            using var client = card.Client();
            // Before login, a secure page redirects to the login page.
            Assert.Equal("/login", client.GetAsync("/secure/status").Result.RequestMessage.RequestUri.AbsolutePath);
            Assert.Equal("/login", Card.Login(client, "spice3", "wrong"));
            // Only the correct password ends on /secure; the wrong one stays on /login.
            Assert.Equal("/secure", Card.Login(client, "spice3", "obnelin"));
        }

        [Fact]
        public void StatusPageShowsTheCardsSerialAndVersions()
        {
            using var card = new Card();
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            var page = client.GetStringAsync("/secure/status").Result;
            // The serial and both versions come from the card folder; the "\n" means the cells
            // must sit on adjacent lines exactly.
            Assert.Contains("SN312345", page);
            Assert.Contains("<td class=\"name\">SP-ICE 3 firmware version</td>\n<td>1.38.2", page);
            Assert.Contains("<td class=\"name\">FPGA driver version</td>\n<td>1.0.0", page);
        }

        [Fact]
        public void NetworkChangeIsStoredAndShownOnTheSettingsPage()
        {
            using var card = new Card();
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            // The network page starts with connections set to 1.
            Assert.Contains("name=\"connections\" value=\"1\"", client.GetStringAsync("/secure/network").Result);
            // ip1 is sent as "DHCP" rather than an address.
            Card.Post(client, "/secure/network", new Dictionary<string, string>
            {
                ["connections"] = "4", ["ip0"] = "10.0.0.2", ["nm0"] = "255.0.0.0", ["ip1"] = "DHCP", ["nm1"] = "255.255.0.0", ["gw"] = "10.0.0.1",
            });
            var page = client.GetStringAsync("/secure/settings").Result;
            // After the post the settings page shows upnp on, which the form did not send.
            Assert.Contains("name=\"upnp\" value=\"on\" >", page);
            Assert.Contains("name=\"connections\" value=\"4\"", page);
            Assert.Contains("name=\"gw\" value=\"10.0.0.1\"", page);
            // The change must also reach the settings file in the card folder as an ip0= line.
            Assert.Contains("ip0=10.0.0.2", File.ReadAllText(card.Root + "/etc/spice3/system.settings"));
        }

        [Fact]
        public void PasswordChangesOnlyWithTheOldPassword()
        {
            using var card = new Card();
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            // A wrong old password leaves the password unchanged, so the next login still works.
            Card.Post(client, "/secure/changePwd", new Dictionary<string, string> { ["OldPwd"] = "wrong", ["NewPwd"] = "new1" });
            Assert.Equal("/secure", Card.Login(client, "spice3", "obnelin"));
            Card.Post(client, "/secure/changePwd", new Dictionary<string, string> { ["OldPwd"] = "obnelin", ["NewPwd"] = "new2" });
            // After a successful change the old password is refused and only the new one logs in.
            Assert.Equal("/login", Card.Login(client, "spice3", "obnelin"));
            Assert.Equal("/secure", Card.Login(client, "spice3", "new2"));
        }

        [Fact]
        public void LogDownloadIsAZipOfTheLogsAndConfigurations()
        {
            using var card = new Card();
            // Written before login so the download must pick them up; the expected zip holds these
            // two plus the card's update.spice3.log, compared by file name only.
            File.WriteAllText(card.Root + "/home/spice3/log/spice3rtb.log", "log");
            File.WriteAllText(card.Root + "/home/spice3/procvarfiles/laser.json", "{}");
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            var response = client.GetAsync("/secure/logdownload").Result;
            // The download name starts with the card's serial.
            Assert.StartsWith("SP-ICE-3_SN312345_log_", response.Content.Headers.ContentDisposition.FileName);
            using var zip = new ZipArchive(response.Content.ReadAsStreamAsync().Result);
            Assert.Equal(new[] { "laser.json", "spice3rtb.log", "update.spice3.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void FirmwareUploadStartsTheUpdateDaemonOnAValidImageAndRefusesOthers()
        {
            using var card = new Card();
            File.WriteAllText(card.Root + "/rootfs.img", "firmware");
            // Packs rootfs.img into a bzip2 tar; every upload below sends these same bytes, so
            // only the file name differs.
            Card.Run("tar", $"-cjf {card.Root}/image -C {card.Root} rootfs.img");
            var image = File.ReadAllBytes(card.Root + "/image");
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            string Upload(string name)
            {
                var form = new MultipartFormDataContent { { new ByteArrayContent(image), "upload", name } };
                return client.PostAsync("/secure/update", form).Result.Content.ReadAsStringAsync().Result;
            }
            // A .zip is refused by type, and the reply carries the upload form again.
            var refused = Upload("update-spice3-1.38.3.zip");
            Assert.Contains("must be of type", refused);
            Assert.Contains("enctype=\"multipart/form-data\"", refused);
            // 1.33.9 is refused for its version both as .tar.bz2 and as .tar.xz, so both endings
            // pass the type check.
            Assert.Contains("Invalid image version", Upload("update-spice3-1.33.9.tar.bz2"));
            Assert.Contains("Invalid image version", Upload("update-spice3-1.33.9.tar.xz"));
            Assert.Contains("the update is running", Upload("update-spice3-1.38.3.tar.bz2"));
            // Only the accepted upload is stored in var/updates, byte for byte.
            Assert.Equal(new[] { "update-spice3-1.38.3.tar.bz2" }, Directory.GetFiles(card.Root + "/var/updates").Select(Path.GetFileName));
            Assert.Equal(image, File.ReadAllBytes(card.Root + "/var/updates/update-spice3-1.38.3.tar.bz2"));
            var progress = new List<string>();
            // Polls up to 100 times, 200 ms apart, and stops once "100" has been read.
            for (int i = 0; i < 100 && !progress.Contains("100"); i++, Thread.Sleep(200)) progress.Add(client.GetStringAsync("/Content/update.txt").Result.Trim());
            // the web interface's "1" and the daemon's steps (read empty while it writes one)
            Assert.Equal(new[] { "20", "40", "60", "80", "100" }, progress.Where(p => p != "1" && p != "").Distinct());
            // At the end the card's image version file holds the uploaded version.
            Assert.Equal("1.38.3", File.ReadAllText(card.Root + "/spice3-image-version").Trim());
        }

        [Fact]
        public void FactoryAppsGetTheFactoryAutostartHelperAndUserAppsTheUserOne()
        {
            using var card = new Card();
            foreach (var app in new[] { "/opt/OBNELIN/SPICE3/apps/factory", "/home/spice3/binfiles/user" })
            {
                Directory.CreateDirectory(card.Root + app);
                // An empty file named like its folder, made user-readable and executable, in the
                // factory and the user app folders.
                File.WriteAllText(card.Root + app + "/" + Path.GetFileName(app), "");
                File.SetUnixFileMode(card.Root + app + "/" + Path.GetFileName(app), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            }
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            // Turns on autostart for both apps in one post.
            Card.Post(client, "/secure/apps", new Dictionary<string, string> { ["factory"] = "on", ["user"] = "on" });
            // The factory app's link points to the factory helper, the user app's to the plain
            // helper; one start and one stop link are checked.
            Assert.Equal(card.Root + "/opt/OBNELIN/SPICE3/bin/autostartstopfactory", new FileInfo(card.Root + "/home/spice3/autostart/factory.start").LinkTarget);
            Assert.Equal(card.Root + "/opt/OBNELIN/SPICE3/bin/autostartstop", new FileInfo(card.Root + "/home/spice3/autostart/user.stop").LinkTarget);
        }

        [Fact]
        public void AppsAreListedWhileTheAutostartFolderIsMissing()
        {
            using var card = new Card();
            // Without the autostart folder the apps page must still render and show the user app.
            Directory.Delete(card.Root + "/home/spice3/autostart");
            Directory.CreateDirectory(card.Root + "/home/spice3/binfiles/user");
            File.WriteAllText(card.Root + "/home/spice3/binfiles/user/user", "");
            File.SetUnixFileMode(card.Root + "/home/spice3/binfiles/user/user", UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            Assert.Contains("name=\"user\" value=\"on\"", client.GetStringAsync("/secure/apps").Result);
        }

        [Fact]
        public void UnknownPageGivesPageNotFound()
        {
            using var card = new Card();
            using var client = card.Client();
            Card.Login(client, "spice3", "obnelin");
            // An unknown path under /secure, after login, answers 404 with a page-not-found body.
            var response = client.GetAsync("/secure/nosuchpage").Result;
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Contains("Page not found", response.Content.ReadAsStringAsync().Result);
        }
    }
}
