/*
 * Runs one marking job three ways against a scan controller reached at an IP address. The address
 * comes from the single command-line argument or, if there is none, from a console prompt. That
 * interactive path also renders a preview image and waits for a key at the end. The job from
 * myJob.rg gets the connected scanner added, then runs on the host, through the quick executor,
 * and twice through one on-card profile: once to upload, then with the uploaded job kept.
 */
using OBNELIN.Marker;
using CommonCode;
using OBNELIN.Marker.Job.Executor;
using JobElementExecutor = OBNELIN.Marker.Job.Executor.JobElementExecutor;

namespace Executor
{
    internal class Program
    {
        [System.STAThread]
        static void Main(string[] args)
        {
            System.Console.WriteLine("\n\nExecutor\n--------\n\n");
            bool waitForKeyAtEnd;
            string ipAddress;
            if (args.Length == 1)
            {
                ipAddress = args[0];
                waitForKeyAtEnd = false; // if a parameter is passed the console does not need to be listened for a key-press at the end of the program.
            }
            else
            {
                System.Console.WriteLine("Enter SP-ICE-3 IP address");
                ipAddress = System.Console.ReadLine();
                waitForKeyAtEnd = true;
            }

            using (MarkerAPI api = new MarkerAPI())
            {
                OBNELIN.Marker.Device.ScanController.BaseScanController scanner = null;
                OBNELIN.MarkerPlugin.Devices.ScanHead.GenericScanHead scanHead = null;
                OBNELIN.Marker.Device.LaserController.BaseLaserController laser = null;
                try
                {
                    Helper.CreateScannerScanheadAndLaser(api, ipAddress, "", out scanner, out scanHead, out laser);
                }
                catch
                {
                    // Any exception from creating the scanner, head and laser becomes this one
                    // connection error naming the address.
                    throw new System.ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + ipAddress);
                }

                var jd = api.JobManager.LoadJob(@"myJob.rg").JobDefinition;
                // Every later render and run uses this same job definition with the connected
                // scanner added.
                jd.ScanControllers.Add(scanner);

                if (waitForKeyAtEnd)
                {
                    string saveTo = "job.png";
                    // The workspace is set to the scan head's field size before the job is
                    // rendered to job.png, which is then opened.
                    jd.Workspace = scanHead.FieldSize;
                    api.JobManager.RenderAsBitmap(jd, saveTo, 1000);
                    System.Diagnostics.Process.Start(saveTo);
                }

                System.Console.WriteLine("Running OnHostJobExecutor ...");
                api.JobManager.RunSync(jd, typeof(OBNELIN.Marker.InternalPlugin.JobExecutors.OnHostJobExecutor));

                System.Console.WriteLine("Running QuickJobExecutor ...");
                api.JobManager.RunSync(jd, typeof(OBNELIN.Marker.InternalPlugin.JobExecutors.QuickJobExecutor));

                BaseJobExecutorProfile executorProfile = api.JobManager.GenerateJobExecutorProfile(typeof(OBNELIN.Marker.InternalPlugin.JobExecutors.OnCardJobExecutor));
                // Clearing the map first leaves list 90 on Pool1 as its only entry.
                executorProfile.ListPoolMap.Clear();
                int linePool = 90;
                executorProfile.ListPoolMap[linePool] = PoolType.Pool1;
                System.Console.WriteLine("upload job ...");
                api.JobManager.RunSync(jd, executorProfile);

                // The same profile is reused, so the pool map set above still applies to this
                // second on-card run.
                executorProfile.ExecutorOptions = JobElementExecutor.ExecutorOptions.KeepUploadedJob;

                System.Console.WriteLine("Running OnCardJobExecutor ...");
                api.JobManager.RunSync(jd, executorProfile);

                if (waitForKeyAtEnd)
                {
                    System.Console.WriteLine("Press any key to continue");
                    System.Console.ReadKey();
                }
            }
        }
    }
}
