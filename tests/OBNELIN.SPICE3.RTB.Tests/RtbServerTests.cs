using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using Xunit;

namespace OBNELIN.SPICE3.RTB.Tests
{
    /// <summary>
    /// The RTB server (as a user starts it, with -p) on a stand-in card made by make-card.sh, on a free port of 127.0.0.1.
    /// </summary>
    public sealed class CardServer : IDisposable
    {
        /// <summary>
        /// Reads a value the test assembly carries as AssemblyMetadataAttribute; Single throws if
        /// the key is missing or given twice, which fails the fixture.
        /// </summary>
        static string Setting(string key) =>
            typeof(CardServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        /// <summary>
        /// The GUID in "N" format makes each fixture's tree its own folder, so fixtures of
        /// different classes never share a card.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "spice3-rtb-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly int _responderPid;
        Process _server;

        public CardServer()
        {
            using (var make = Process.Start(new ProcessStartInfo("bash", new[] { Setting("MakeCard"), Root }) { RedirectStandardOutput = true }))
            {
                // The script prints one number, the process id of the responder it leaves running;
                // int.Parse throws on anything else. Reading stdout to its end before WaitForExit
                // keeps a full pipe from blocking the script.
                _responderPid = int.Parse(make.StandardOutput.ReadToEnd().Trim());
                make.WaitForExit();
            }
            // Port 0 lets the system choose a free port; the listener is stopped again at once so
            // the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start();
        }

        void Start()
        {
            var psi = new ProcessStartInfo("dotnet", new[] { Setting("RtbServer"), "-p", Port.ToString() }) { WorkingDirectory = Root };
            psi.Environment["SPICE3_HW_ROOT"] = Root;
            _server = Process.Start(psi);
            // Tries to connect every 200 ms. A refused connection is swallowed only while the 60 s
            // have not passed and the server still runs; otherwise the SocketException escapes and
            // the constructor fails.
            for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
            {
                try
                {
                    using (var probe = new TcpClient())
                    {
                        probe.Connect(IPAddress.Loopback, Port);
                        // Leaving the using disposes the probe, so the readiness check holds no
                        // connection open.
                        return;
                    }
                }
                catch (SocketException) when (DateTime.Now < until && !_server.HasExited) { }
            }
        }

        void Stop()
        {
            // Waiting for exit releases the port and the files before Start binds again or Dispose
            // deletes Root.
            _server.Kill();
            _server.WaitForExit();
        }

        /// <summary>
        /// Port and Root stay the same, so the new server reads whatever the old one stored under
        /// Root.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        /// <summary>
        /// Each call opens a new connection; callers dispose it.
        /// </summary>
        public ClientAPI Connect() => new ClientAPI("127.0.0.1", Port);

        public void Dispose()
        {
            // The server is stopped before the responder is killed and the tree deleted, so it
            // never runs on a missing card.
            Stop();
            Process.GetProcessById(_responderPid).Kill();
            Directory.Delete(Root, true);
        }
    }

    public class RtbServerTests : IClassFixture<CardServer>
    {
        readonly CardServer _card;

        public RtbServerTests(CardServer card) => _card = card;

        [Fact]
        public void ClientConnectsAndReadsTheCardsSerialNumber()
        {
            using (var client = _card.Connect())
            {
                Assert.Equal(File.ReadAllLines(Path.Combine(_card.Root, "tmp/eeprom/SN.txt"))[0], client.System.GetCardSerialNumber());
            }
        }

        [Fact]
        public void ListIsUploadedExecutedAndReportedDone()
        {
            using (var client = _card.Connect())
            using (var called = new ManualResetEventSlim())
            {
                var list = new CommandList();
                list.AppendJumpAbs(0, 0);
                list.AppendMarkAbs(1000, 1000);
                list.AppendJumpAbs(-500, 200);
                client.List.Set(3, list);
                // A callback that hands over to another one once it has run.
                Action<ClientAPI, int> once = null, next = (c, id) => { };
                // The callback swaps itself for another from inside the callback, which the client
                // must allow without deadlock or a missed event.
                once = (c, id) => { c.List.UnregisterListDoneCallback(once); c.List.RegisterListDoneCallback(next); called.Set(); };
                client.List.RegisterListDoneCallback(once);
                client.List.Execute(3);

                // WaitForListDone gives the id of the finished list through its out parameter;
                // 20000 is the timeout in milliseconds.
                Assert.True(client.List.WaitForListDone(out int? doneID, 20000));
                Assert.Equal(3, doneID);
                Assert.True(called.Wait(20000));
                // A plain request after the callback swap shows the connection still answers.
                Assert.Equal(File.ReadAllLines(Path.Combine(_card.Root, "tmp/eeprom/SN.txt"))[0], client.System.GetCardSerialNumber());
            }
        }

        [Fact]
        public void ExecutingAListThatWasNeverSetGivesTheListError()
        {
            using (var client = _card.Connect())
            using (var error = new ManualResetEventSlim())
            {
                Exception received = null;
                client.List.RegisterErrorEventCallback((c, id, ex) => { received = ex; error.Set(); });
                // List 4711 was never set on this card; the error comes back asynchronously
                // through the callback, hence the wait.
                client.List.Execute(4711);

                Assert.True(error.Wait(20000));
                Assert.Contains("4711", received.ToString());
            }
        }

        [Fact]
        public void ConfigurationsAreChangedAndSurviveARestart()
        {
            using (var client = _card.Connect())
            {
                var laser = client.Laser.GetConfig();
                laser.FpsWidth = 7.5;
                client.Laser.SetConfig(laser);
                // Only stored configurations are expected back after the restart; each is stored
                // right after it is set.
                client.Laser.StoreConfig();
                var scanner = client.Scanner.GetConfig();
                scanner.ScanHeadDelay = 120;
                client.Scanner.SetConfig(scanner);
                client.Scanner.StoreConfig();
                var system = client.System.GetConfig();
                system.StandAloneListID = 42;
                client.System.SetConfig(system);
                client.System.StoreConfig();
                Assert.Equal(120, client.Scanner.GetConfig().ScanHeadDelay);
            }

            _card.Restart();
            using (var client = _card.Connect())
            {
                Assert.Equal(7.5, client.Laser.GetConfig().FpsWidth);
                Assert.Equal(120, client.Scanner.GetConfig().ScanHeadDelay);
                Assert.Equal(42, client.System.GetConfig().StandAloneListID);
            }
        }

        [Fact]
        public void AHeadCorrectionDeletedDuringAConfigurationUpdateIsGoneAfterIt()
        {
            // The card's stored correction of head 0 in its correction folder (named as the server names it).
            string stored = Path.Combine(_card.Root, "home/spice3", Enum.GetName(typeof(DirectorySelector), DirectorySelector.CoreCD).ToLowerInvariant(), "head0Correction.sc3");
            // Only the file's existence matters; its 64 zero bytes are never read here.
            File.WriteAllBytes(stored, new byte[64]);
            using (var client = _card.Connect())
            {
                Assert.True(client.HeadCorrection.Exists(0));

                // The delete happens inside an update; once EndUpdate returns, both the file and
                // the server's view of it must be gone.
                client.Configuration.BeginUpdate();
                client.HeadCorrection.Delete(0);
                client.Configuration.EndUpdate();

                Assert.False(File.Exists(stored));
                Assert.False(client.HeadCorrection.Exists(0));
            }
        }

        [Fact]
        public void AWrittenLaserRegisterReadsBackAtOnce()
        {
            using (var client = _card.Connect())
            {
                // Alternating 200 times means any read that returned the value from before the
                // write would fail one of the asserts.
                for (int i = 0; i < 200; i++)
                {
                    client.Laser.EnablePilot(i % 2 == 0);
                    Assert.Equal(i % 2 == 0, client.Laser.IsPilotEnabled());
                }
            }
        }

        [Fact]
        public void AGpioOutputWrittenRightAfterTheServerStartsReadsBack()
        {
            // Restarting first puts the GPIO write right after the server's start.
            _card.Restart();
            using (var client = _card.Connect())
            {
                // Set 0x5 raises bits 0 and 2; Clear 0x1 then drops bit 0, leaving 0x4.
                client.Gpio.Write(IOPort.PortB, PinAction.Set, 0x5);
                Assert.Equal(0x5u, client.Gpio.GetOutput(IOPort.PortB));
                client.Gpio.Write(IOPort.PortB, PinAction.Clear, 0x1);
                Assert.Equal(0x4u, client.Gpio.GetOutput(IOPort.PortB));
            }
        }

        [Fact]
        public void LaserIsSwitchedOnAndOffWithoutAListError()
        {
            using (var client = _card.Connect())
            {
                Exception received = null;
                // The callback only records; the 300 ms sleep gives an asynchronous list error
                // time to arrive before the null check.
                client.List.RegisterErrorEventCallback((c, id, ex) => received = ex);
                client.Laser.LaserOn();
                client.Laser.LaserOff();
                Thread.Sleep(300);
                Assert.Null(received);
            }
        }

        [Fact]
        public void MotorConfigReachesTheCardsStepWidthAndItsSoftLimitsAreChecked()
        {
            using (var client = _card.Connect())
            {
                var config = client.Motor.GetConfig();
                config.Axes[0].StepWidth = 12.5;
                config.Axes[0].MaximumSoftLimit = 10;
                config.Axes[0].MinimumSoftLimit = 1;
                config.Axes[0].EnableSoftLimit = Limit.Both;
                client.Motor.SetConfig(config);
                // Outside [1, 10] but inside [-1, 10] means the axis position lies from -1 up to
                // below 1.
                Assert.False(client.Motor.IsWithinSoftLimits(MotorAxis.M0));
                config.Axes[0].MinimumSoftLimit = -1;
                client.Motor.SetConfig(config);
                Assert.True(client.Motor.IsWithinSoftLimits(MotorAxis.M0));

                // 12.5 µs in clock cycles of 64 MHz, as the stand-in's register shows it.
                var stepWidth = Path.Combine(_card.Root, "sys/class/engine/engine/motor_step_width");
                // 12.5 µs × 64 cycles per µs = 800; the register file's line has the form "name:
                // value", so the part after ':' is parsed.
                Assert.Equal(800, double.Parse(File.ReadAllLines(stepWidth)[0].Split(':')[1]));
            }
        }

        [Fact]
        public void HomingIsReportedDoneToTheClient()
        {
            using (var client = _card.Connect())
            {
                // Asynchronous homing returns at once; WaitForHomeDone reports which axis
                // finished, within 10000 ms.
                client.Motor.Home(MotorAxis.M1, HomeInput.Home, 10, async: true);
                Assert.True(client.Motor.WaitForHomeDone(out MotorAxis? axis, 10000));
                Assert.Equal(MotorAxis.M1, axis);
                Assert.True(client.Motor.IsHomed(MotorAxis.M1));
                // A finished homing run no longer blocks the next.
                client.Motor.Home(MotorAxis.M1, HomeInput.Home, 10);
            }
        }

        [Fact]
        public void TheCardIsResetAfterAFailedHoming()
        {
            using (var client = _card.Connect())
            {
                var variables = client.Motor.GetVariables();
                // Index 2 is axis M2, which is homed below.
                variables.Axes[2].HomingMethod = HomingMethod.MinimumHome;
                client.Motor.SetVariables(variables);
                // The stand-in's axes latch no home sensor edge.
                Assert.ThrowsAny<Exception>(() => client.Motor.Home(MotorAxis.M2, HomeInput.Home, 10));
                // ResetToDefaults must put the homing method back to its default, CurrentPosition.
                client.System.ResetToDefaults();
                Assert.Equal(HomingMethod.CurrentPosition, client.Motor.GetVariables().Axes[2].HomingMethod);
            }
        }

        [Fact]
        public void ProcessVariablesGpioMarkCountersAndSignalsChangeTheCardsState()
        {
            using (var client = _card.Connect())
            {
                client.Process.SetSpeedScale(2.5);
                Assert.Equal(2.5, client.Process.GetSpeedScale());

                client.Gpio.SetWriteDelay(IOPort.PortB, 3);
                Assert.Equal(3, client.Gpio.GetWriteDelay(IOPort.PortB));

                // Created with 5 and set to 9; GetAndResetValue returns 9 and leaves 0 behind.
                client.Variables.MarkCounter.Create("parts", 5);
                client.Variables.MarkCounter.SetValue("parts", 9);
                Assert.Equal(9, client.Variables.MarkCounter.GetAndResetValue("parts"));
                Assert.Equal(0, client.Variables.MarkCounter.GetValue("parts"));

                client.Variables.Signal.Create("door");
                client.Variables.Signal.Set("door");
                Assert.True(client.Variables.Signal.IsSet("door"));
            }
        }
    }

    /// <summary>
    /// Gets its own CardServer, so the timeout register it writes is the first one on that card.
    /// </summary>
    public class ScannerMonitoringTests : IClassFixture<CardServer>
    {
        readonly CardServer _card;

        public ScannerMonitoringTests(CardServer card) => _card = card;

        [Fact]
        public void AMonitoringTimeoutPastTheRegistersRangeIsWrittenAsItsLargestCount()
        {
            using (var client = _card.Connect())
            {
                // 2100 ms x 1023 errors is about 36 minutes; the register counts 64 per µs up to 2^32 - 1 (about 67 s).
                var system = client.System.GetConfig();
                system.ScannerMonitoring.Enabled = true;
                system.ScannerMonitoring.ScanHeadAxes[0] = Axes.None;
                // 2100 ms × 1023 = 2,148,300 ms, which at 64,000 counts per ms is 137,491,200,000,
                // far beyond 4,294,967,295, so the server writes uint.MaxValue.
                system.ScannerMonitoring.Period = 2100;
                system.ScannerMonitoring.MinConsecutiveErrors = 1023;
                client.System.SetConfig(system);
            }
            Assert.Equal(uint.MaxValue.ToString(), File.ReadAllLines(Path.Combine(_card.Root, "sys/class/engine/engine/smon_timeout"))[0]);
        }
    }

    /// <summary>
    /// On a card of its own: the stand-in's smon_timeout keeps the first value written, which the test above reads.
    /// </summary>
    public class ScanHeadMonitorTests : IClassFixture<CardServer>
    {
        readonly CardServer _card;

        public ScanHeadMonitorTests(CardServer card) => _card = card;

        [Fact]
        public void MonitoringEnabledAfterAHardwareScannerErrorPollsTheHead()
        {
            using (var client = _card.Connect())
            {
                var system = client.System.GetConfig();
                // Monitoring is off, so the error set next can only come from the card's own
                // event.
                system.ScannerMonitoring.Enabled = false;
                client.System.SetConfig(system);
                // The card's own scanner monitoring reports an error (PCU event: status, then id).
                using (var pcu = new FileStream(Path.Combine(_card.Root, "dev/spice3/pcu0"), FileMode.Open, FileAccess.Write))
                {
                    // BitConverter gives the status as 8 bytes in the machine's byte order, the
                    // size of one event read from pcu0.
                    pcu.Write(BitConverter.GetBytes((ulong)Driver.PcuIrqStatus.PCU_IRQ_SCANNER_MONITORING_ERROR));
                }
                Assert.True(ScannerErrorWithin(client, 10));

                // Enabling clears it; the stand-in's head gives no good reply, so the monitor sets it again.
                system.ScannerMonitoring.Enabled = true;
                system.ScannerMonitoring.ScanHeadAxes[0] = Axes.X;
                system.ScannerMonitoring.Period = 50;
                system.ScannerMonitoring.MinConsecutiveErrors = 1;
                system.ScannerMonitoring.ContinueOnError = false;
                client.System.SetConfig(system);
                // With a 50 ms period and one error enough, the monitor must raise the error again
                // within 5 s.
                Assert.True(ScannerErrorWithin(client, 5));
            }
        }

        static bool ScannerErrorWithin(ClientAPI client, int seconds)
        {
            // Polls the operating state every 50 ms; returns true once it is ScannerError and
            // false once the deadline has passed without it.
            for (var until = DateTime.Now.AddSeconds(seconds); client.System.GetOperatingState() != OperatingState.ScannerError; Thread.Sleep(50))
            {
                if (DateTime.Now > until)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
