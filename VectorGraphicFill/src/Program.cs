/*
 * Reads a controller IP address, a non-negative fill offset and an optimize flag, either from
 * prompts or from exactly three command-line arguments, and then builds a marking job around one
 * imported vector graphic. The graphic is centered and scaled to 95% of the mark field. It can
 * optionally be sorted, reoriented and closed by vector optimization. It then gets a 45-degree
 * bidirectional hatch fill using the offset, drawn with pen 2. In interactive mode a bitmap
 * preview is rendered and opened before the laser is armed, then the job runs synchronously on the
 * host and its duration is printed.
 */
using CommonCode;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.MarkerPlugin.JobElements;
using System;
using System.Diagnostics;

namespace VectorGraphicFill
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nVectorGraphicFill\n-----------------\n\n");

            // Any argument count other than three switches to prompts; with three, they are read
            // by position as IP, offset and optimize flag.
            bool interactive = args.Length != 3;

            string ip;
            double offset;
            bool optimize;
            
            if (interactive)
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                ip = Console.ReadLine();

                Console.WriteLine("WARNING! if a non-zero offset is provided, the library will automatically");
                Console.WriteLine("perform an inset-offsetting... in this case (as for the plain inset-filling), ");
                Console.WriteLine("it's mandatory that the vectors are properly oriented for the library to detect");
                Console.WriteLine("which areas to fill. If this is not the case for the imported vector-graphics,");
                Console.WriteLine("some additional operations (i.e.: optimization) are required...");
                bool success;
                do
                {
                    Console.Write("Enter offset: ");
                    // Repeats until the text parses as a double that is zero or greater, so "-1"
                    // or "abc" both prompt again.
                    success = double.TryParse(Console.ReadLine(), out offset) && offset >= 0;
                    if (!success)
                    {
                        Console.WriteLine("Wrong input - offset must be >= 0 ...\n");
                    }
                } while (!success);

                do
                {
                    Console.Write("Enter optimize (true/false): ");
                    // bool.TryParse accepts "true" or "false" in any letter case; anything else
                    // prompts again.
                    success = bool.TryParse(Console.ReadLine(), out optimize);
                    if (!success)
                    {
                        Console.WriteLine("Wrong input ...\n");
                    }
                } while (!success);
            }
            else
            {
                ip = args[0];
                // double.Parse follows the current culture and throws on text it cannot parse.
                offset = double.Parse(args[1]);
                // Only the exact lowercase string "true" enables optimization, so "True" gives
                // false here, unlike the prompt path.
                optimize = args[2] == "true";
            }

            using (MarkerAPI markerAPI = new MarkerAPI())
            {

                //get scanner-controller, scanhead and laser-controller
                BaseScanController controller;
                GenericScanHead scanHead;
                BaseLaserController laser;
                try
                {
                    Helper.CreateScannerScanheadAndLaser(markerAPI, ip, "", out controller, out scanHead, out laser);
                }
                catch
                {
                    // Any exception from device setup is replaced by this one, which carries only
                    // the IP address and not the underlying exception.
                    throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + ip);
                }


                // All three components are 100000; x sets the import scale (0.95 × 100000 =
                // 95000), and the whole vector becomes the preview workspace.
                dvec3 markfield = new dvec3(100000);

                //create new job with all jobelements
                var job = markerAPI.JobManager.CreateNewJob("Mark jobElements");
                job.ScanControllers.Add(controller);


                //create a vector-graphic, import plt file, try to center it and adopt the size (95% of the markfield)
                var markableVectorGraphic = new MarkableVectorGraphic
                {
                    PluginMetadata =
                    {
                        ShortLabel = "vector graphic"
                    }
                };

                markableVectorGraphic.ImportVectorGraphic(new OBNELIN.Marker.VectorGraphicElement.ImportSettings()
                {
                    FilePath = "Resources\\VectorGraphics\\Obnelin_Logo_Neu.plt",
                    Center = true,
                    ScaleSize = 0.95 * markfield.x
                });


                job.AddJobElement(markableVectorGraphic);

                //optimize vectors if activated
                var staticVectorGraphicPoints = markableVectorGraphic.VectorGraphicEngine;

                if (optimize)
                {
                    // Sorts paths to shorten jumps, may flip orientation and closes open paths,
                    // which the prompt warning says the inset fill needs to tell which areas to
                    // fill.
                    staticVectorGraphicPoints.OptimizeVectors(new OBNELIN.Marker.Configuration.OptimizationSettings()
                    {
                        Sort = { MinimizeJumpLength = true },
                        ChangeOrientation = true,
                        ClosePaths = true
                    }, dmat4.Identity, 0);
                }

                // Hatch lines are spaced 500 apart at PI/4 (45 degrees) and alternate direction;
                // the entered offset is passed through unchanged.
                var fillingSettings = new OBNELIN.Marker.VectorGraphicElement.Filling.HatchFillingProfile()
                {
                    Pitch = 500,
                    Angle = Math.PI / 4.0, // radians
                    Bidirectional = true,
                    Offset = offset
                };

                staticVectorGraphicPoints.FillingManager.AddFilling(fillingSettings);

                //define one pen for all entities
                var pen1 = new MarkerPen()
                {
                    Color = System.Windows.Media.Colors.Red,
                    JumpSpeed = 10,
                    MarkSpeed = 2,
                    Name = "Filling"
                };

                // The fill pen number and the pen-set key are both 2, so the fill refers to the
                // pen registered on the next line.
                markableVectorGraphic.FillingPenNumber = 2;
                staticVectorGraphicPoints.PenSet.AddPen(2, pen1);

                //activate simple vector-graphic marking option (to disable all the high-speed marking stuff)
                ((VectorGraphicMarkerProfile)markableVectorGraphic.MarkableConfiguration.MarkerProfile).MarkingMode = MarkingMode.VECTORVECTOR;

                //create offline preview
                if (interactive)
                {
                    string pngPath = "job.png";
                    // The workspace is set before rendering so the bitmap covers the full mark
                    // field.
                    job.Workspace = markfield;

                    markerAPI.JobManager.RenderAsBitmap(job, pngPath, 1000);

                    // Opens the PNG with whatever application the system associates with that file
                    // type.
                    Process.Start(pngPath);
                }
                
                //run job on host
                controller.LaserController.ArmLaser(true);

                var sw = new Stopwatch();

                Console.WriteLine("Running OnHostJobExecutor ...");

                sw.Restart();
                // RunSync blocks until the job finishes, so the stopwatch measures the whole
                // on-host execution.
                markerAPI.JobManager.RunSync(job, typeof(OBNELIN.Marker.InternalPlugin.JobExecutors.OnHostJobExecutor));
                sw.Stop();

                Console.WriteLine($"OnHostJobExecutor took {sw.ElapsedMilliseconds} ms");

                if (interactive)
                {
                    Console.WriteLine("Press any key to continue");
                    // Keeps the console open in interactive mode; argument-driven runs exit
                    // straight away.
                    Console.ReadKey();
                }
            }
        }
    }
}
