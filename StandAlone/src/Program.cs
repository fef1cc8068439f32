using CommonCode;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
using OBNELIN.MarkerPlugin.JobElements;
using OBNELIN.SPICE3;
using Polarity = OBNELIN.Marker.Device.IOController.Polarity;
using System;
using System.Diagnostics;
using System.Threading;

namespace StandAlone
{
	internal class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Console.WriteLine("\n\nStandAlone\n----------\n\n");

			// get IP address from command line (if present)
			bool run_quick = args.Length == 1;
			string ip_address;
			if (run_quick) {
				ip_address = args[0];
			}
			else {
				// get IP address interactively from the user
				Console.WriteLine("Enter SP-ICE-3 IP address");
				ip_address = Console.ReadLine();
			}

			// create Marker API instance
			using (var markerAPI = new OBNELIN.Marker.MarkerAPI())
			{
				// create connection to scan controller
				BaseScanController scanController;

				// run a job on the card and store it there as a standalone job with the given ID
				void UploadJob(JobDefinition jobDefinition, int id)
				{
					// A fresh on-card executor profile whose pool map holds only this ID, so the
					// run is recorded under that list and StoreStandAloneJob can keep it under the
					// same ID.
					var executorProfile = markerAPI.JobManager.GenerateJobExecutorProfile(typeof(OnCardJobExecutor));
					executorProfile.ListPoolMap.Clear();
					executorProfile.ListPoolMap.Add(id, PoolType.Default);
					markerAPI.JobManager.RunSync(jobDefinition, executorProfile, null);
					// Relies on scanController being assigned by the connect call below before any
					// upload; calling UploadJob earlier would use an unassigned controller.
					scanController.StoreStandAloneJob(id);
				}

				OBNELIN.MarkerPlugin.Devices.ScanHead.GenericScanHead scanHead;
				BaseLaserController laser;
				try
				{
					// context based direct connection
					Helper.CreateScannerScanheadAndLaser(markerAPI, ip_address, "", out scanController, out scanHead, out laser);
				}
				catch
				{
					// Any connection failure is reported as one exception carrying the address, so
					// the caller sees which card was tried.
					throw new ApplicationException("Unable to connect to SP-ICE-3 card with IP address " + ip_address);
				}

				// get SPICE3IOController from scanController
				SPICE3IOController ioController = (SPICE3IOController)scanController.IOController;

				// define a job binning port
				var jobBinningLogicalPort = new PortDefinition
				{
					DataSize = 8,
					Direction = PortDirection.Input,
					Name = "JobBinning",
					Polarity = Polarity.ActiveHigh,
					PortSize = ioController.InputPhysicalPorts[IOPort.Input2],
					StartingBitOffset = 0
				};
				ioController.Ports.Add(jobBinningLogicalPort);
				// map the port to a physical port on the card
				ioController.PortMaps.Add(new PortMapItem
				{
					LogicalPort = jobBinningLogicalPort,
					PhysicalPort = IOPort.Input2,
					StartingBitOffset = 0
				});

				// define an error output port (will give a pulse each time there is a standalone list error)
				var errorLogicalPort = new PortDefinition
				{
					DataSize = 1,
					Direction = PortDirection.Output,
					Name = "ErrorOut",
					Polarity = Polarity.ActiveHigh,
					PortSize = ioController.OutputPhysicalPorts[IOPort.Output0],
					StartingBitOffset = 0
				};
				ioController.Ports.Add(errorLogicalPort);
				// map the port to a physical port on the card
				ioController.PortMaps.Add(new PortMapItem
				{
					LogicalPort = errorLogicalPort,
					PhysicalPort = IOPort.Output0,
					StartingBitOffset = 0
				});

				// store a job on the card
				string jobA = "JobA.rg";
                // Must match the ListID given to the standalone job entry below; the card selects
                // stored lists by this number.
                int idA = 100;
				var defA = new JobDefinition();
                var rectA = new MarkableRectangle();
                rectA.MarkerProfile.PenSet.AddPen(1, new OBNELIN.Marker.Common.MarkerPen { MarkSpeed = 0.01 });
				defA.AddJobElement(rectA);
                defA.ScanControllers.Add(scanController);
				// Saved under the same name used as Path in the standalone entry, so the file and
				// the stored list stay paired.
				markerAPI.JobManager.SaveJob(defA, jobA);
				UploadJob(defA, idA);

				// store another job on the card
				string jobB = "JobB.rg";
                int idB = 101;
				var defB = new JobDefinition();
                // Pen 1 is set after the element is added here, the reverse of job A; both orders
                // are used, so either appears to work.
                var circleB = new MarkableCircle();
                defB.AddJobElement(circleB);
                circleB.MarkerProfile.PenSet.AddPen(1, new OBNELIN.Marker.Common.MarkerPen { MarkSpeed = 0.01 });
                defB.ScanControllers.Add(scanController);
                markerAPI.JobManager.SaveJob(defB, jobB);
				UploadJob(defB, idB);

				// preview the jobs (unless we are running in quick mode)
				if (!run_quick) {
					string fileA = "jobA.png";
					// Rendering uses the workspace as its drawing area, and it is only filled in
					// from the scan head here, just before preview.
					defA.Workspace = scanHead.FieldSize; // need to put field size in JobDefinition
					markerAPI.JobManager.RenderAsBitmap(defA, fileA, 1000);
					Process.Start(fileA);

					// Gives the viewer time to open the first image before the second file is
					// launched.
					Thread.Sleep(1000);

					string fileB = "jobB.png";
					defB.Workspace = scanHead.FieldSize; // need to put field size in JobDefinition
					markerAPI.JobManager.RenderAsBitmap(defB, fileB, 1000);
					Process.Start(fileB);
				}

				// define the standalone job lists, associated with port value below
				// - note that these must already be stored on the card with same ID
				var jobListA = new StandAloneConfiguration.StandAloneJob {
					ListID = idA,
					Path = jobA,
					PortValue = 1, // (this is 2^0), so first input port has value of 1
					UseBinning = true
				};
				var jobListB = new StandAloneConfiguration.StandAloneJob {
					ListID = idB,
					Path = jobB,
					PortValue = 2, // (this is 2^1), so second input port has value of 2
					UseBinning = true
				};

				// define the standalone list's configuration
				var standAlone = new StandAloneConfiguration
				{
					Enable = true,
					JobLists = { jobListA, jobListB },
					Port = jobBinningLogicalPort,
					WaitStart = false,
					Error =
					{
						DoWritePort = true,
						WritePort = errorLogicalPort,
						WritePortValue = 1,
						PulseWidth = 100,
						RestartOnError = true
					}
				};

				// upload the configuration (the card will now repeatedly cycle through the 
				// two job lists based on the status reported at input port 2, and will trigger
				// a pulse at output port 0 if there is an error while running one of the jobs).
				scanController.SetStandAloneList(standAlone);

				// disable the standalone part, jobs can now be queued as required
				standAlone.Enable = false;
				// The same configuration object is sent again with Enable false, so stored lists
				// and port setup are kept while standalone running is off.
				scanController.SetStandAloneList(standAlone);

				// if not run_quick, allow the user to view the jobs in the process application,
				// and wait for anykey before exiting (thus giving time to run them on the device)
				if (!run_quick) {
					// Only in interactive mode; with an address argument the tool exits right
					// after configuring the card.
					Console.WriteLine("Press any key to continue");
					Console.ReadKey();
				}
			}
		}
	}
}
