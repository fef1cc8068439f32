/*
 * Connects to a scan card at an IP address given as the only argument or typed at a prompt, builds
 * one job with four equal squares, one per quadrant of a square workspace, and gives each square
 * its own filling setup before marking the job on the host. Main drives the flow. CreateRectangle
 * builds each square with its own outline pen colour, and GenerateFillings attaches filling
 * profiles and registers pen 2 for the fill lines. Every shape is added to the job and filled
 * before the job is rendered or run. With exactly one argument the run is headless, so there is no
 * prompt, no preview image and no final key wait.
 */
using Clipper2Lib;
using CommonCode;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.MarkerPlugin.JobElements;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;
using System.Diagnostics;
using Orientation = OBNELIN.Marker.VectorGraphicElement.Filling.Orientation;

namespace SimpleShapeFilling
{
    class Program
    {
        /// <summary>
        /// This project minimalistic showcase on how to use Filling to fill shapes.
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nSimpleShapeFilling\n------------------\n\n");

            // Query for command-line arguments to run headless/fast the example for automatic testing
            var headlessExecution = args.Length == 1;
            // Exactly one argument is taken as the card address; with zero, two or more arguments
            // the address stays null and the console prompt below asks for it.
            var ipAddressOfSP_ICE_3_card = headlessExecution ? args[0] : null;
            if (ipAddressOfSP_ICE_3_card == null)
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                ipAddressOfSP_ICE_3_card = Console.ReadLine();
            }

            using (var markerAPI = new MarkerAPI())
            {
                BaseScanController scanController;
                OBNELIN.MarkerPlugin.Devices.ScanHead.GenericScanHead scanHead;
                BaseLaserController laserController;
                try
                {
                    // The scan controller, scan head and laser controller come back as out
                    // parameters. Any exception during setup is replaced by an
                    // ApplicationException that names the address, and the original exception is
                    // not passed on as its inner exception.
                    Helper.CreateScannerScanheadAndLaser(markerAPI, ipAddressOfSP_ICE_3_card, "", out scanController, out scanHead, out laserController);
                }
                catch
                {
                    throw new ApplicationException($"Unable to connect to SP-ICE-3 card with IP address {ipAddressOfSP_ICE_3_card}");
                }

                // The single-value constructor sets x, y and z all to 300000, so the workspace is
                // square and the x and y offsets below are equal.
                dvec3 ddWorkspace = new dvec3(300000);

                #region Create Jobs

                var jobManager = markerAPI.JobManager;
                var job = jobManager.CreateNewJob("Mark jobElements");
                job.ScanControllers.Add(scanController);

                // Create and Fill the Rectangle
                var shapeToFill = CreateRectangle(ddWorkspace.x / 4.2, Colors.Yellow);
                // Each square has a side of 300000 / 4.2, about 71429, and is moved by a quarter
                // of the workspace, 75000, on each axis. The four sign combinations in these
                // MoveTo calls put one square in each quadrant.
                shapeToFill.MoveTo(new dvec3((-ddWorkspace.x / 4), (ddWorkspace.y / 4), 0));
                var shapeToFill2 = CreateRectangle(ddWorkspace.x / 4.2, Colors.Green);
                shapeToFill2.MoveTo(new dvec3((ddWorkspace.x / 4), (ddWorkspace.y / 4), 0));
                var shapeToFill3 = CreateRectangle(ddWorkspace.x / 4.2, Colors.Orange);
                shapeToFill3.MoveTo(new dvec3((-ddWorkspace.x / 4), (-ddWorkspace.y / 4), 0));
                var shapeToFill4 = CreateRectangle(ddWorkspace.x / 4.2, Colors.Cyan);
                shapeToFill4.MoveTo(new dvec3((ddWorkspace.x / 4), (-ddWorkspace.y / 4), 0));

                job.AddJobElement(shapeToFill);
                job.AddJobElement(shapeToFill2);
                job.AddJobElement(shapeToFill3);
                job.AddJobElement(shapeToFill4);
                // Create Filling and Add them to the JobElement shapeToFill
                var hatchFilling = new HatchFillingProfile()
                {
                    Pitch = 2000,
                    Angle = Math.PI/4.0,
                    Bidirectional = true,
                    Padding = 0
                };
                GenerateFillings(shapeToFill, new List<BaseFillingProfile>() { hatchFilling });

                var insetFilling = new InsetFillingProfile()
                {
                    Pitch = 2000,
                    Padding = 0,
                    JoinType = JoinType.Miter
                };
                // An inset filling with a pitch of 2000 and miter joins at the corners.
                GenerateFillings(shapeToFill2, new List<BaseFillingProfile>() { insetFilling });

                var spiralFilling = new SpiralFillingProfile()
                {
                    Pitch = 2000,
                    ChordLenght = 5000,
                    Angle = Math.PI*4,
                    Orientation = Orientation.CW,
                    Inbound = true
                };
                // An inbound clockwise spiral with a pitch of 2000, a chord length of 5000 and an
                // angle of 4π radians.
                GenerateFillings(shapeToFill3, new List<BaseFillingProfile>() { spiralFilling });

                // In this test the shapeToFill4 2 fillings will be generated with different settings. A spiral will be generated together with a border padding hatch filling
                var hatchFilling2 = new HatchFillingProfile()
                {
                    Pitch = 3000,
                    Angle = 0,
                    Bidirectional = true,
                    Padding = 1000,
                };

                var insetFilling2 = new InsetFillingProfile()
                {
                    Pitch = 1500,
                    Padding = 0,
                    JoinType = JoinType.Miter
                };

                var spiralFilling2 = new SpiralFillingProfile()
                {
                    Pitch = 2000,
                    ChordLenght = 5000,
                    Angle = 0,
                    Orientation = Orientation.CW,
                };

                // Both profiles go in one call, so the fourth square gets a 3000-pitch hatch with
                // 1000 padding and a spiral, and both are drawn with pen 2.
                GenerateFillings(shapeToFill4, new List<BaseFillingProfile>() { hatchFilling2, spiralFilling2 });

                #endregion Create Jobs

                if (!headlessExecution)
                {
                    // Creates a png image of what the laser will mark as a png file and opens it.
                    var jobPng = "job.png";
                    // The workspace is set on the job only in this branch, just before it is
                    // rendered to the image file that is then opened.
                    job.Workspace = ddWorkspace;
                    markerAPI.JobManager.RenderAsBitmap(job, jobPng, 1000);
                    System.Diagnostics.Process.Start(jobPng);
                }

                // The laser is armed before the job runs, so marking can begin as soon as RunSync
                // starts.
                scanController.LaserController.ArmLaser(true);

                Stopwatch sw = new Stopwatch();
                Console.WriteLine("Running OnHostJobExecutor ...");
                sw.Restart();
                // RunSync blocks until the job has finished, so the stopwatch measures the whole
                // run on the host executor.
                jobManager.RunSync(job, typeof(OnHostJobExecutor), null);
                sw.Stop();
                Console.WriteLine($"OnHostJobExecutor took {(sw.ElapsedMilliseconds)} ms");

                if (!headlessExecution)
                {
                    Console.WriteLine($"Press any key to continue");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// GenerateFillings add the filling profiles to the shape and defines the fillings pen in the pen set.
        /// </summary>
        /// <param name="shapeToFill"></param>
        /// <param name="fillingProfiles"></param>
        private static void GenerateFillings(MarkableRectangle shapeToFill, IList<BaseFillingProfile> fillingProfiles)
        {
            // Add Filling to the Rectangle shape
            foreach (var filling in fillingProfiles)
            {
                // Profiles are added in list order, so in the fourth call the hatch is added
                // before the spiral.
                shapeToFill.VectorGraphicEngine.FillingManager.AddFilling(filling);
            }
            // The filling pen number must match the number passed to AddPen below. Each call
            // registers pen 2 in the pen set of that one shape only.
            shapeToFill.FillingPenNumber = 2;
            var fillingPen = new MarkerPen
            {
                Color = Colors.Red,
                JumpSpeed = 10,
                MarkSpeed = 1,
                Name = "Filling"
            };
            shapeToFill.VectorGraphicEngine.PenSet.AddPen(2, fillingPen);
        }

        private static MarkableRectangle CreateRectangle(double size, Color defaultPenColor)
        {
            var rect = new MarkableRectangle();

            // Give it a nice readable name (not required)
            rect.PluginMetadata.ShortLabel = "Rectangle";

            // Config our markerProfile and corresponding size
            rect.Size = new dvec2(size);
            // The default pen draws the outline of the square in the colour passed in, while the
            // fill lines use pen 2, which GenerateFillings sets.
            rect.MarkableConfiguration.MarkerProfile.DefaultPen.LaserPower = 1;
            rect.MarkableConfiguration.MarkerProfile.DefaultPen.MarkSpeed = 0.1;
            rect.MarkableConfiguration.MarkerProfile.DefaultPen.JumpSpeed = 5;
            rect.MarkableConfiguration.MarkerProfile.DefaultPen.Color = defaultPenColor;
            ((VectorGraphicMarkerProfile)rect.MarkableConfiguration.MarkerProfile).MarkingMode = MarkingMode.HatchFilling;
            // Initialize is called after the size and pen settings are in place, so it sees the
            // configured values.
            rect.Initialize();

            return rect;
        }
    }
}
