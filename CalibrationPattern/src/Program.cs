/*
 * Marks a calibration pattern with a laser scan system. It takes an IP address, a correction-file
 * path and an arm flag either from exactly three command-line arguments or from console prompts.
 * It then connects the scanner, scan head and laser controller, and reads the workspace size from
 * the correction file. It builds a job holding one pattern element, or one element per Z layer,
 * and runs it synchronously on the host. The argument count also picks the mode: only without
 * three arguments does it render a PNG preview first and wait for a key at the end.
 */
using GlmSharp;
using OBNELIN.CalibrationPlugin.JobElements;
using OBNELIN.Marker;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using System;
using System.Diagnostics;
using System.IO;
using CommonCode;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.Marker.Common;

namespace CalibrationPattern
{
    class Program
    {
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nCalibration pattern\n-------------------\n\n");
            string ip;
            string correctionFile;
            bool arm;
            // Only exactly three arguments select unattended mode; any other count, including one,
            // two or four, falls back to the prompts and ignores the arguments.
            if (args.Length == 3)
            {
                ip = args[0];
                correctionFile = args[1];
                // Only the exact lowercase "y" arms the laser; "Y" or "yes" leaves it disarmed.
                arm = args[2] == "y";
            }
            else
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                ip = Console.ReadLine();
                Console.WriteLine("Enter path of correction file (*.fc3, *.gcd)");
                correctionFile = Console.ReadLine();
                Console.WriteLine("Arm laser? Press y for enable.");
                arm = Console.ReadLine() == "y";
            }

            // Checked before the MarkerAPI is created, so a bad path stops the program before any
            // connection is attempted.
            if(File.Exists(correctionFile)==false)
            {
                throw new ApplicationException("File does not exist: " + correctionFile);
            }

            // The using block disposes the API even when a later step throws.
            using (MarkerAPI markerAPI = new MarkerAPI())
            {
                OBNELIN.Marker.Device.ScanController.BaseScanController scanner = null;
                GenericScanHead head = null;
                OBNELIN.Marker.Device.LaserController.BaseLaserController laserController = null;
                try
                {
                    // Every exception from the helper is replaced by the connection message below,
                    // without the original attached as inner exception.
                    Helper.CreateScannerScanheadAndLaser(markerAPI, ip, correctionFile, out scanner, out head, out laserController);
                }
                catch
                {
                    throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + ip);
                }
              
                // find workspace size from correction file
                dvec3 workspaceSize = default(dvec3);
                dvec3 correctionFieldSize = default(dvec3);
                // Only the x and y components of the workspace size are used to size the patterns
                // below; the full vector is used for the preview.
                CorrectionFileAnalyzer.GetCorrectionFileInfo(correctionFile, out workspaceSize, out correctionFieldSize);

                // create job and add controller
                JobDefinition job = markerAPI.JobManager.CreateNewJob("Mark correction pattern");
                // The job is marked through this scanner when it runs.
                job.ScanControllers.Add(scanner);

                // create contour pen
                MarkerPen pen = new MarkerPen()
                {
                    MarkSpeed = 1.0,
                    JumpSpeed = 2.0,
                };
                
                // create markable job elements
                ivec2 gridPoints = new ivec2(9, 9);
                // These settings and the pattern type below are fixed in code, so only the Grid
                // branch runs unless patternType is edited.
                bool labelAxes = true;
                bool labelGridPoints = true;
                PatternType patternType = PatternType.Grid;
                switch(patternType)
                {
                    case PatternType.Grid:
                        {
                            // Properties are set in the initializer before the pen is added and
                            // Initialize is called.
                            MarkableCalibrationGridPattern markableGridPattern = new MarkableCalibrationGridPattern()
                            {
                                PluginMetadata =
                                {
                                    ShortLabel = "grid calibration pattern",
                                },
                                Width = workspaceSize.x,
                                Height = workspaceSize.y,
                                GridPoints = gridPoints,
                                LabelAxes = labelAxes,
                                LabelGridPoints = labelGridPoints,
                            };
                            // The shared pen is registered under the element's own PenNumber in
                            // its profile. Initialize then runs after size, grid and pen are all
                            // in place, and only then is the element added to the job.
                            markableGridPattern.MarkableConfiguration.MarkerProfile.PenSet.AddPen(markableGridPattern.PenNumber, pen);
                            markableGridPattern.Initialize();
                            job.AddJobElement(markableGridPattern);
                            break;
                        }
                    case PatternType.Circle:
                        {
                            MarkableCalibrationCirclePattern markableCirclePattern = new MarkableCalibrationCirclePattern()
                            {
                                PluginMetadata =
                                {
                                    ShortLabel = "circle calibration pattern",
                                },
                                Width = workspaceSize.x,
                                Height = workspaceSize.y,
                                GridPoints = gridPoints,
                                LabelAxes = labelAxes,
                                LabelGridPoints = labelGridPoints,
                                Radius = 10000,
                            };
                            markableCirclePattern.MarkableConfiguration.MarkerProfile.PenSet.AddPen(markableCirclePattern.PenNumber, pen);
                            markableCirclePattern.Initialize();
                            job.AddJobElement(markableCirclePattern);
                            break;
                        }
                    case PatternType.Cross:
                        {
                            MarkableCalibrationCrossPattern markableCrossPattern = new MarkableCalibrationCrossPattern()
                            {
                                PluginMetadata =
                                {
                                    ShortLabel = "cross calibration pattern",
                                },
                                Width = workspaceSize.x,
                                Height = workspaceSize.y,
                                GridPoints = gridPoints,
                                LabelAxes = labelAxes,
                                LabelGridPoints = labelGridPoints,
                                SurroundingBox = false,
                            };
                            markableCrossPattern.MarkableConfiguration.MarkerProfile.PenSet.AddPen(markableCrossPattern.PenNumber, pen);
                            markableCrossPattern.Initialize();
                            job.AddJobElement(markableCrossPattern);
                            break;
                        }
                    case PatternType.Drill:
                        {
                            MarkableCalibrationDrillPattern markableDrillPattern = new MarkableCalibrationDrillPattern()
                            {
                                PluginMetadata =
                                {
                                    ShortLabel = "drill calibration pattern",
                                },
                                Width = workspaceSize.x,
                                Height = workspaceSize.y,
                                GridPoints = gridPoints,
                                LabelAxes = labelAxes,
                                LabelGridPoints = labelGridPoints,
                                Pulses = 5,
                            };
                            markableDrillPattern.MarkableConfiguration.MarkerProfile.PenSet.AddPen(markableDrillPattern.PenNumber, pen);
                            markableDrillPattern.Initialize();
                            job.AddJobElement(markableDrillPattern);
                            break;
                        }

                    case PatternType.Z:
                        {
                            // With xySteps 5 and zSteps 11, each layer element gets a 5 by 5 by 11
                            // grid. The loop adds 11 separate elements with NthZ from 0 to 10, and
                            // each one gets its own layer index.
                            int xySteps = 5;
                            int zSteps = 11;
                            for(int z=0; z<zSteps; z++)
                            {
                                MarkableCalibrationPattern3D markableZPattern = new MarkableCalibrationPattern3D()
                                {
                                    PluginMetadata =
                                {
                                    ShortLabel = "3D calibration pattern",
                                },
                                    Width = workspaceSize.x,
                                    Height = workspaceSize.y,
                                    GridPoints = new ivec3(xySteps, xySteps, zSteps),
                                    LabelAxes = labelAxes,
                                    LabelGridPoints = labelGridPoints,
                                    CorrectionFile = correctionFile,
                                    LineSpacing = 750,
                                    DeltaZ = 1000,
                                    NthZ = z,
                                    BiasDelay = 1000,
                                };
                                markableZPattern.MarkableConfiguration.MarkerProfile.PenSet.AddPen(markableZPattern.PenNumber, pen);
                                markableZPattern.Initialize();
                                job.AddJobElement(markableZPattern);
                            }
                            break;
                        }
                }
               
                // The preview is made only in interactive mode. job.Workspace is assigned here,
                // just before rendering, so unattended runs never set it.
                if (args.Length!=3)
                {
                    // create a png image to visualize the job
                    string file = "job.png";
                    job.Workspace = workspaceSize;
                    markerAPI.JobManager.RenderAsBitmap(job, file, 1000);
                    // Opens the rendered job.png so the pattern can be inspected before marking
                    // starts.
                    Process.Start(file);
                }
             
                // mark the job
                scanner.LaserController.ArmLaser(arm);
                Console.WriteLine("Running OnHostJobExecutor ...");
                // RunSync blocks until the job has finished.
                markerAPI.JobManager.RunSync(job, typeof(OnHostJobExecutor));

                // Waiting for a key only in interactive mode lets scripted runs with three
                // arguments exit on their own.
                if (args.Length != 3)
                {
                    Console.WriteLine("Press any key to continue");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// Lists the pattern kinds the switch above can build; Z is the only one that adds several
        /// elements to the job.
        /// </summary>
        enum PatternType
        {
            Grid,
            Circle,
            Cross,
            Drill,
            Z,
        }

      
    }
}
