/*
 * Connects to a scan controller, scan head and laser at an IP address taken from the single
 * command-line argument or typed at the console. It then builds a job holding a rectangle and a
 * circle, with Executions set to 2, and runs it synchronously. The two local functions are hooked
 * onto the executor profile before the run starts, so they print each element's scan start and end
 * and the executor's completion as the run proceeds.
 */
using System;
using System.Threading;
using OBNELIN.Marker;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Job.Executor;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.MarkerPlugin.JobElements;
using CommonCode;

namespace ProgressMonitoring
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nProgressMonitoring\n---------------\n\n");

            string scannerIpAddress;
            // Exactly one argument is taken as the address; any other count, including zero or
            // several, falls back to a prompt. The same test later decides whether to wait for a
            // key.
            if (args.Length == 1)
            {
                scannerIpAddress = args[0];
            }
            else
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                scannerIpAddress = Console.ReadLine();
            }

            using (MarkerAPI markerApi = new MarkerAPI())
            {
                BaseScanController scanController;
                GenericScanHead scanhead;
                BaseLaserController laserController;
                try
                {
                    // Any exception from the setup is replaced by an ApplicationException naming
                    // the address, and nothing in Main catches it.
                    Helper.CreateScannerScanheadAndLaser(markerApi, scannerIpAddress, "", out scanController, out scanhead, out laserController);
                }
                catch
                {
                    throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + scannerIpAddress);
                }

                // Create a job with a rectangle and a circle element
                var job = markerApi.JobManager.CreateNewJob("Progress");

                job.ScanControllers.Add(scanController);

                job.Executions = 2;

                var rectangle = new MarkableRectangle();
                job.AddJobElement(rectangle);

                var circle = new MarkableCircle();
                job.AddJobElement(circle);

                // Request notifications
                var profile = markerApi.JobManager.GenerateJobExecutorProfile(typeof(OnHostJobExecutor));
                // The handlers must be attached before RunSync, because that call does the whole
                // run.
                profile.ProcessingStageFinishedHandler += ProcessingStageFinished;
                profile.ExecutorFinishedDelegate += ExecutorFinished;

                Console.WriteLine("Starting job execution");
                // RunSync blocks until the job ends, and the null token means the run cannot be
                // cancelled.
                markerApi.JobManager.RunSync(job, profile, (CancellationTokenSource)null);

                // Keep command window open until a key is pressed
                if (args.Length !=1)
                {
                    Console.WriteLine("Press any key to continue");
                    Console.ReadKey();
                }

            }

            // The pattern match leaves any element that is not a BaseMarkableJobElement
            // unreported.
            void ProcessingStageFinished(object sender, ProcessingStageFinishedEventArgs processingStageFinishedEventArgs)
            {
                // Check if JobElement
                if (!(processingStageFinishedEventArgs.JobElement.JobElementHolder.JobElement is BaseMarkableJobElement
                    markableJobElement)) return; // Some other type

                // Only want mark callbacks here
                if (processingStageFinishedEventArgs.WaitType == JobElementExecutor.WaitType.ScanStart)
                {
                    Console.WriteLine("Starting execution of job element: " + markableJobElement.PluginMetadata.ShortLabel);
                }
                else if (processingStageFinishedEventArgs.WaitType == JobElementExecutor.WaitType.ScanEnd)
                {
                    Console.WriteLine("Finished execution of job element: " + markableJobElement.PluginMetadata.ShortLabel);
                }
            }

            void ExecutorFinished(object sender, ExecutorFinishedEventArgs eventArgs)
            {
                Console.WriteLine("Execution finished");
            }
        }
    }
}
