using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using OBNELIN.SPICE3.Driver;
using Xunit;

namespace OBNELIN.SPICE3.RTB.Tests
{
    public class FpgaEventsTests
    {
        [Fact]
        public void DisposeReturnsWhileNoHardwareEventArrives()
        {
            // The driver in this process, on a stand-in card whose pcu0 stays silent while nothing runs.
            var root = Path.Combine(Path.GetTempPath(), "spice3-fpga-" + Guid.NewGuid().ToString("N"));
            var makeCard = typeof(FpgaEventsTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "MakeCard").Value;
            using (var make = Process.Start(new ProcessStartInfo("bash", new[] { makeCard, root }) { RedirectStandardOutput = true }))
                make.WaitForExit();
            Environment.SetEnvironmentVariable("SPICE3_HW_ROOT", root);
            try
            {
                EngineSysOperations.Instance.Init(Driver.Utils.HardwarePath("/sys/class/engine/engine"));
                Controller.Instance.Init();
                var events = new FpgaEvents((sender, args) => { });

                Assert.True(Task.Run(events.Dispose).Wait(10000), "Dispose waited for a hardware event.");
            }
            finally
            {
                // One event lets the stopped thread leave its read before the stand-in goes.
                File.WriteAllBytes(Path.Combine(root, "dev/spice3/pcu0"), new byte[8]);
                Directory.Delete(root, true);
            }
        }
    }
}
