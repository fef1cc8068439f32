/*
 * Connects to a scan controller card at an IP address taken from the command line or typed at the
 * console, sets up simulated mark-on-the-fly encoders and a laser profile, and builds one job
 * holding a star polygon and a text element. It then polls encoder position in a loop. Each time
 * the position reaches the next target (10000, 20000, then 30000), it puts that target into the
 * text, arms the laser and runs the job to completion on the host executor, then raises the target
 * by 10000. The controller objects are created once and reused by every run, and the MarkerAPI is
 * disposed when Main ends.
 */
using CommonCode;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.MarkerPlugin.JobElements;
using System;
using System.Threading;
using System.Diagnostics;

namespace LengthMarkingMachine
{
    class Program
    {
        [STAThread]
        private static void Main(String[] args)
        {
            Console.WriteLine("\n\nLengthMarkingMachine\n--------------------\n\n");

            // Gather the IP address of the SP-ICE-3 card
            // and use this information to create the API object.
            // First check if an IP address was provided in command line - if not ask the user for this information
            String spice3_ip;
            // Only exactly one argument is taken as the IP address; no arguments, or more than
            // one, falls back to asking the user.
            if (args.Length == 1)
            {
                spice3_ip = args[0];
            }
            else
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                spice3_ip = Console.ReadLine();
            }

            using (MarkerAPI markerAPI = new MarkerAPI())
            {
                BaseScanController sc;
                GenericScanHead sh;
                BaseLaserController lc;
                try
                {
                    // The out parameters receive the scan controller, scan head and laser
                    // controller that the rest of Main works with.
                    Helper.CreateScannerScanheadAndLaser(markerAPI, spice3_ip, "", out sc, out sh, out lc);
                }
                catch (Exception)
                {
                    // Any setup failure is replaced by an exception naming the IP address tried,
                    // and since nothing catches it here it ends the program.
                    throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + spice3_ip);
                }

                Console.WriteLine(String.Format("'Primary SPICE3' device has {0} position decoders, {1} of them can be used for MOTF\n", sc.PositionDecoderCount, sc.MotfPositionDecoderCount));

                // Setup MarkOnTheFly profiles - we will use simulation mode
                MarkOnTheFlyProfile profile = new MarkOnTheFlyProfile()
                {
                    PartDistance = 10000.0,
                    EnableDebounce = true,
                    DebounceTime = 25000.0,
                    Offset = new dvec3(0.0, 0, 0.0),
                    EnableSuppression = false,
                    SuppressionDistance = 1000.0
                };
                // Both decoders get the same simulated speed and zero acceleration, so the
                // simulated position advances at a steady rate.
                profile.PrimaryMotfDecoder.Profile.Simulation.Enabled = true;
                profile.PrimaryMotfDecoder.Profile.Simulation.Speed = 0.001;
                profile.PrimaryMotfDecoder.Profile.Simulation.Acceleration = 0.000;
                profile.SecondaryMotfDecoder.Profile.Simulation.Enabled = true;
                profile.SecondaryMotfDecoder.Profile.Simulation.Speed = 0.001;
                profile.SecondaryMotfDecoder.Profile.Simulation.Acceleration = 0.000;
                sc.MotfProfile = profile;

                // Configure the laser (for laser marker simulation)
                sc.LaserController.LaserProfile = new LaserProfile()
                {
                    HotPowerTarget = PowerTarget.PWM_Normal,
                    FpsPolarity = Polarity.Low,
                    GatePolarity = Polarity.Low,
                    LMPolarity = Polarity.Low
                };
                // Called after LaserProfile is assigned, so the configuration applied comes from
                // the profile set just above.
                sc.LaserController.SetLaserConfig();

                // Create a new job
                JobDefinition jd = markerAPI.JobManager.CreateNewJob("Mark jobElements");

                // The job is marked on the fly and is driven by the single scan controller
                // configured above.
                jd.EnableMarkOnTheFly = true;
                jd.ScanControllers.Add(sc);

                // Add polygon marking commands to the job
                MarkablePolygon jobElement1 = new MarkablePolygon
                {
                    PluginMetadata =
                    {
                        ShortLabel = "logo"
                    },
                    Type = PolygonType.Star,
                    Radius = 10000.0,
                    SpokeRatio = 0.5,
                    Sides = 7
                };

                // Add text marking to the job
                MarkableText jobElement2 = new MarkableText
                {
                    PluginMetadata =
                    {
                        ShortLabel = "text"
                    },
                    Text = "<text>",
                    FontInformation = new FontInformation
                    {
                        FamilyName = "Arial",
                        FontHeight = 10000.0,
                        Style = FontStyle.Regular,
                        Type = FontType.TrueType
                    }
                };
                jd.AddJobElement(jobElement1);
                jd.AddJobElement(jobElement2);

                // Loop until done
                double lastPos = -1.0;
                // Together with the loop bound, this gives three marks, at 10000, 20000 and 30000;
                // the loop exits once the target becomes 40000.
                double nextMarkPos = 10000.0;
                // Decoder 0 is used both for the position that drives marking and for the raw
                // counts that are printed.
                int decoderIndex = 0;
                while (nextMarkPos < 40000.0)
                {
                    // Polled with no delay between reads.
                    double currentPos = sc.ReadEncoderPosition(decoderIndex);
                    // Starting lastPos at -1.0 makes the first reading print unless it is exactly
                    // -1.0, and later lines print only when the position moves.
                    if (currentPos != lastPos)
                    {
                        Console.WriteLine(String.Format("generic quadrature decoder: current_counts={0} current_pos={1} next_target={2}", sc.ReadEncoderCounts(decoderIndex), currentPos, nextMarkPos));
                        lastPos = currentPos;
                    }

                    // This fires once the position reaches or passes the target. If the position
                    // has jumped past several targets, for example 25000 while the target is
                    // 10000, one target is marked per pass, 10000 and then 20000 on the next pass.
                    if (!(currentPos < nextMarkPos))
                    {
                        // Sets the text to the target just reached, so reaching 10000 marks the
                        // string "10000".
                        jobElement2.Text = nextMarkPos.ToString();

                        // Arm the laser
                        sc.LaserController.ArmLaser(true);

                        // Mark text
                        Stopwatch sw = new Stopwatch();
                        Console.WriteLine("Running MarkOnTheFlyJobExecutor...");
                        sw.Restart();

                        Console.WriteLine("Running OnHostJobExecutor ...");
                        // Wait blocks until the job finishes, so polling is paused during marking;
                        // the null token means the run is not cancellable.
                        markerAPI.JobManager.RunAsync(jd, typeof(OBNELIN.Marker.InternalPlugin.JobExecutors.OnHostJobExecutor), (CancellationTokenSource)null).Wait();

                        sw.Stop();
                        // The elapsed time covers only the blocking job run started above.
                        Console.WriteLine(String.Format("MarkOnTheFlyJobExecutor took {0} ms", sw.ElapsedMilliseconds));

                        // Compute next target, and continue the loop
                        nextMarkPos += 10000.0;
                    }
                }
            }
        }
    }
}
