using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using OBNELIN.SPICE3.Driver;
using Xunit;

namespace OBNELIN.SPICE3.RTB.Tests
{
    public class MotorManagerTests
    {
        // The server's motor calls in this process (its dispatcher and its assembly), on a stand-in card whose axes
        // stand at 0 and keep still; axis M0 has a soft limit at 100, and its position is read once, as clients do.
        static void OnCard(Action<dynamic, Assembly> job)
        {
            var root = Path.Combine(Path.GetTempPath(), "spice3-motor-" + Guid.NewGuid().ToString("N"));
            string Setting(string key) => typeof(MotorManagerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
            int responder;
            using (var make = Process.Start(new ProcessStartInfo("bash", new[] { Setting("MakeCard"), root }) { RedirectStandardOutput = true }))
                responder = int.Parse(make.StandardOutput.ReadToEnd().Trim());
            try
            {
                MotorSysOperations.Instance.Init(Path.Combine(root, "sys/class/engine/engine"));
                var rtb = Assembly.LoadFrom(Setting("RtbServer"));
                dynamic motors = Activator.CreateInstance(rtb.GetType("OBNELIN.SPICE3.RTB.Dispatcher.MotorDispatcher"));
                var config = new MotorConfig();
                config.Axes[0].EnableSoftLimit = Limit.Maximum;
                config.Axes[0].MaximumSoftLimit = 100;
                motors.SetMotorConfig(config);
                motors.SetMotorVariables(new MotorVariables());
                Assert.Equal(0.0, (double)motors.MotorReadPosition(MotorAxis.M0));
                job(motors, rtb);
            }
            finally
            {
                Process.GetProcessById(responder).Kill();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ACalculatedMoveLeavesTheStartOfTheNextRelativeMove()
        {
            OnCard((motors, rtb) =>
            {
                // Only the time of a move of 80 is asked for; the axis stays at 0, so 30 more stays below 100.
                var manager = rtb.GetType("OBNELIN.SPICE3.RTB.MotorManager");
                manager.GetMethod("CalculateSingleAxisMove", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(
                    manager.GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null),
                    new object[] { MotorAxis.M0, 80.0, true, null, null, null, null, null });
                motors.MotorMoveRel1D(MotorAxis.M0, 30.0);
            });
        }

        [Fact]
        public void AMoveStoppedShortOfItsTargetLeavesTheStartOfTheNextRelativeMove()
        {
            OnCard((motors, rtb) =>
            {
                // Stopped at once, the axis stays at 0 and not at 90, so 30 more stays below 100.
                motors.MotorMoveAbs1D(MotorAxis.M0, 90.0);
                motors.MotorAxisStop(MotorAxis.M0);
                motors.MotorMoveRel1D(MotorAxis.M0, 30.0);
            });
        }
    }
}
