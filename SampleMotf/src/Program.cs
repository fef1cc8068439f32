namespace SampleMotf
{
    using System;
    using System.Diagnostics;
    using CommonCode;
    using GlmSharp;
    using OBNELIN.Marker;
    using OBNELIN.Marker.Device.LaserController;
    using OBNELIN.Marker.Device.ScanController;
    using OBNELIN.Marker.InternalPlugin.JobExecutors;
    using OBNELIN.Marker.Job;
    using OBNELIN.Marker.JobElement;
    using OBNELIN.Marker.Profile.Model;
    using OBNELIN.MarkerPlugin.Devices.ScanHead;
    using OBNELIN.MarkerPlugin.JobElements;

    /// <summary>
    /// Console sample that configures encoder-driven mark-on-the-fly on one scan controller, then
    /// runs three shapes as a single job five times and reports the host-side run time.
    /// </summary>
    internal class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Console.WriteLine("\n\n" + "SampleMotf" + "\n" + "----------" + "\n\n");

            // Find out IP address
            string ipAddress;
            // Exactly one argument is taken as the address; zero or several arguments fall back to
            // asking on the console.
            if (args.Length == 1)
            {
                ipAddress = args[0];
            }
            else
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                ipAddress = Console.ReadLine();
            }

            // Instantiate MarkerAPI
            using var api = new MarkerAPI();

            // Get BaseScanController for SP-ICE-3 card
            BaseScanController scanController;
            GenericScanHead scanHead;
            BaseLaserController laserController;

            try
            {
                // The empty string is passed straight through as the third argument; any failure
                // while creating scanner, scan head or laser is rethrown as a single connection
                // error naming the address, so the inner exception is lost.
                Helper.CreateScannerScanheadAndLaser(api, ipAddress, string.Empty, out scanController, out scanHead, out laserController);
            }
            catch
            {
                throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + ipAddress);
            }

            #pragma warning disable // Disable compiler warnings, so we can easily copy this code into other projects

            // Get MotfProfile from ScanController
            var motfProfile = scanController.MotfProfile;

            // Motf Profile settings
            motfProfile.PartDistance = 1e4; // triggers MOTF computation after marking every 10mm (06c- MOTFTrigger)
            motfProfile.EnableDebounce = true; // ignores encoder pulses that are faster than trhe time defined below
            // Only takes effect because EnableDebounce is true on the line above.
            motfProfile.DebounceTime = 25000; // the debounce time
            motfProfile.Offset = new dvec3(0, 0, 0);
            motfProfile.EnableSuppression = false;
            // Suppression is disabled, so this distance is stored but has no effect in this run.
            motfProfile.SuppressionDistance = 1000; // 1mm (minimum/fixed on SP-ICE-3 hardware)

            #region Primary Motf Decoder

            // Configure primary motf decoder
            motfProfile.PrimaryMotfDecoder.ModuleId = 0; // The Module Id 0 corresponds to the connections "Encoder 1" IN + OUT
            motfProfile.PrimaryMotfDecoder.Enabled = true;
            // An azimuth of π points the primary axis along negative X, so positive encoder counts
            // move the correction in the opposite X direction.
            motfProfile.PrimaryMotfDecoder.Direction.Azimuth = Math.PI; // X-axis is horizontal for e.g. N1, N2 in
            motfProfile.PrimaryMotfDecoder.Direction.Elevation = 0; // X-axis is horizontal for e.g. N1, N2 in
            motfProfile.PrimaryMotfDecoder.Profile.SourceType = OBNELIN.Marker.Device.PositionDecoder.DecoderSourceType.ENCODER;

            motfProfile.PrimaryMotfDecoder.Profile.EnableIndex = false;
            motfProfile.PrimaryMotfDecoder.Profile.InvertDirection = false;
            // One count per unit: PartDistance 1e4 and the 10mm comments imply a unit of 1µm, so
            // distances here equal encoder counts until calibrated.
            motfProfile.PrimaryMotfDecoder.Profile.DistancePerCount = 1; // scaling factor, use calibration to find the correct value

            #endregion

            #region Secondary Motf Decoder

            // Configure secondary motf decoder
            motfProfile.SecondaryMotfDecoder.ModuleId = 1; // The Module Id 1 corresponds to the connections "Encoder 2" IN + OUT
            // The secondary decoder is configured but left disabled, so only Encoder 1 drives the
            // correction; its settings only matter once Enabled is set true.
            motfProfile.SecondaryMotfDecoder.Enabled = false;
            // Converts 90° to radians (π/2), making the secondary axis perpendicular to the
            // primary one.
            motfProfile.SecondaryMotfDecoder.Direction.Azimuth = 90.0 * Math.PI / 180.0; // Y-axis is vertical for e.g. N1, N2 out
            motfProfile.SecondaryMotfDecoder.Direction.Elevation = 0; // X-axis is horizontal for e.g. N1, N2 out
            motfProfile.SecondaryMotfDecoder.Profile.SourceType = OBNELIN.Marker.Device.PositionDecoder.DecoderSourceType.ENCODER;

            motfProfile.SecondaryMotfDecoder.Profile.EnableIndex = false;
            motfProfile.SecondaryMotfDecoder.Profile.InvertDirection = false;
            motfProfile.SecondaryMotfDecoder.Profile.DistancePerCount = 1; // scaling factor, use calibration to find the correct value

            #endregion

            // Create Job Definition
            var job = api.JobManager.CreateNewJob("Mark jobElements");

            // Enable MOTF
            job.EnableMarkOnTheFly = true;

            // Add scan controller to job
            job.ScanControllers.Add(scanController);

            // Create JE square
            var rectangleJe = new MarkableRectangle
            {
                PluginMetadata =
                {
                    ShortLabel = "Rectangle"
                },
                Size = new dvec2(20000),
                Executions = 2
            };

            // Create JE circle
            var circleJe = new MarkableCircle
            {
                PluginMetadata =
                {
                    ShortLabel = "Circle"
                },
                Radius = 7500
            };

           // Create JE triangle
            var polygonJe = new MarkablePolygon
            {
                PluginMetadata =
                {
                    ShortLabel = "Triangle"
                },
                Type = PolygonType.Star,
                Radius = 10000,
                SpokeRatio = 0.5,
                Sides = 3
            };

            // Use distance trigger
            job.MarkOnTheFlyTriggerProfile.TriggerCondition = MarkOnTheFlyTriggerProfile.Trigger.DISTANCE;
            // Units match PartDistance: 10000 µm = 10mm of conveyor travel before the first run
            // starts.
            job.MarkOnTheFlyTriggerProfile.Distance = 10000; // Trigger a scan on every 10mm
            job.MarkOnTheFlyRepetitionTriggerProfile.TriggerCondition = MarkOnTheFlyTriggerProfile.Trigger.DISTANCE;
            // Each further execution waits another 10000 µm, so five executions need at least 50mm
            // of travel in total.
            job.MarkOnTheFlyRepetitionTriggerProfile.Distance = 10000; // Trigger a scan on every 10mm

            // Multiply the marking jobs n times (c-OnHostRepeat)
            job.Repeat = false;
            // With Repeat false, the job runs its element list five times and then stops.
            job.Executions = 5;

            // Add markable JEs to job
            job.AddJobElement(rectangleJe);
            // Elements are marked in the order added: rectangle (twice, from its own Executions),
            // circle, triangle.
            job.AddJobElement(circleJe);
            job.AddJobElement(polygonJe);

            // Arm laser
            scanController.LaserController.ArmLaser(true);

            // Invoke job execution of markable job, and wait until marking has completed! (RunSync)
            var watch = new Stopwatch();

            Console.WriteLine("Running OnHostJobExecutor... possibly waiting for MOTF trigger...");

            // >> Measure time on the host
            watch.Restart();

            Console.WriteLine("Running OnHostJobExecutor ...");

            // Blocks until all executions finish, so the elapsed time includes waiting for
            // distance triggers, not only marking.
            api.JobManager.RunSync(job, typeof(OnHostJobExecutor), null);
            watch.Stop();
            Console.WriteLine($@"OnHostJobExecutor took {watch.ElapsedMilliseconds} ms");

            // << Measure time on the host

            Console.WriteLine("Press any key to continue");
            // Keeps the console open; the API is disposed only after a key is pressed.
            Console.ReadKey();

            #pragma warning restore
        }
    }
}
