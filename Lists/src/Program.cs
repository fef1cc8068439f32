/*
 * Connects to a scan controller card at an IP address, builds job A with a circle and job B with a
 * rectangle on that controller, and executes both with OnCardJobExecutor. Each job is first run
 * synchronously with list upload enabled, storing its list under its own block index (90 for A, 91
 * for B). Its profile is then switched to NoListUpload and the job is run asynchronously. Job B is
 * uploaded while A may be running, and B is started only after the controller raises
 * ExecutionStarted.
 */
using System;
using System.Diagnostics;
using System.Threading;
using OBNELIN.Marker;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.JobElements;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using CommonCode;

namespace Lists
{
    internal class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Console.WriteLine("\n\nLists\n-----\n\n");

            string deviceIP;
            // Exactly one argument is taken as the address; any other count prompts instead and
            // also turns on the previews and the final key wait.
            if (args.Length == 1)
                deviceIP = args[0];
            else
            {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                deviceIP = Console.ReadLine();
            }

            using (MarkerAPI api = new MarkerAPI())
            {
                //Create hardware objects
                BaseScanController sc; GenericScanHead sh; BaseLaserController lc;
                // Any failure is replaced by an ApplicationException naming the address, so the
                // original exception is discarded.
                try { Helper.CreateScannerScanheadAndLaser(api, deviceIP, "", out sc, out sh, out lc); }
                catch { throw new System.ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + deviceIP); }

                // Create jobA for controller blockIndex 90
                JobDefinition jobA = api.JobManager.CreateNewJob("A");

                jobA.ScanControllers.Add(sc);
                //---------------------------------------------------------------------------------------------------------------
                // Create job element
                MarkableCircle circle = new MarkableCircle();
                ((GenericMarkerProfile)circle.MarkerProfile).PenSet.AddPen(1, new OBNELIN.Marker.Common.MarkerPen() { MarkSpeed = 0.01 });   // Set some mark parameters
                jobA.AddJobElement(circle);

                // Create jobB for controller blockIndex 91
                MarkableRectangle rect = new MarkableRectangle();
                JobDefinition jobB = api.JobManager.CreateNewJob("B");

                jobB.ScanControllers.Add(sc);
                jobB.AddJobElement(rect);

                int blockIndex = 90;

                // Render previews when the IP address was not given on the command line
                if (args.Length != 1)
                {
                    string pathA = "jobA.png";
                    jobA.Workspace = sh.FieldSize;
                    api.JobManager.RenderAsBitmap(jobA, pathA, 1000);
                    Process.Start(pathA);

                    Thread.Sleep(1000);

                    string pathB = "jobB.png";
                    jobB.Workspace = sh.FieldSize;
                    api.JobManager.RenderAsBitmap(jobB, pathB, 1000);
                    Process.Start(pathB);
                }
                //---------------------------------------------------------------------------------------------------------------

                // Run the job
                AutoResetEvent executionStarted = new AutoResetEvent(false);
                // The handler is attached before the first run so that an early start signal is
                // not lost; the event starts unsignalled.
                sc.ExecutionStarted += (s, e) => { executionStarted.Set(); };

                // Use the OnCardJobExecutor with default list pool list 1 / 2 and blockindex 90
                BaseJobExecutorProfile executorProfile = api.JobManager.GenerateJobExecutorProfile(typeof(OnCardJobExecutor));
                // Clearing first leaves block 90 as the only entry mapped to the first pool.
                executorProfile.ListPoolMap.Clear();
                executorProfile.ListPoolMap[blockIndex] = PoolType.First;
                Console.WriteLine("uploading job A ...");
                // The synchronous run returns only after the upload, so switching to NoListUpload
                // afterwards affects only the later asynchronous run.
                api.JobManager.RunSync(jobA, executorProfile);

                //deactivate the list uploader
                executorProfile.ExecutorOptions = JobElementExecutor.ExecutorOptions.NoListUpload;

                Console.WriteLine("Running jobA with OnCardJobExecutor ...");
                // The returned result is not kept, so A's completion is never awaited.
                api.JobManager.RunAsync(jobA, executorProfile);

                Console.WriteLine("uploading job B ...");
                BaseJobExecutorProfile executorProfile2 = api.JobManager.GenerateJobExecutorProfile(typeof(OnCardJobExecutor));
                executorProfile2.ListPoolMap.Clear();
                // With blockIndex 90 this is 91, which keeps B's list in a different block from
                // A's.
                executorProfile2.ListPoolMap[blockIndex + 1] = PoolType.First;
                api.JobManager.RunSync(jobB, executorProfile2);

                //deactivate the list uploader
                executorProfile2.ExecutorOptions = JobElementExecutor.ExecutorOptions.NoListUpload;

                // Blocks until the controller raises ExecutionStarted; if the event is never
                // raised, this waits forever.
                executionStarted.WaitOne();

                Console.WriteLine("Running jobB with OnCardJobExecutor ...");
                var resultB2 = api.JobManager.RunAsync(jobB, executorProfile2);

                Console.WriteLine("Executing ...");
                // Only B's run is awaited before the program ends.
                resultB2.Wait();

                // The pause happens only when the address was typed in, so runs that pass the
                // address as an argument end without waiting for a key.
                if(args.Length != 1)
                {
                    Console.WriteLine("Press any key to continue");
                    Console.ReadKey();
                }
            }
        }
    }
}
