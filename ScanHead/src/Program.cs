/*
 * Configures a scan head on an SP-ICE-3 controller through the marker API. The controller's IP
 * address comes from a single command-line argument or from the console. The program registers
 * both devices, sets the head's correction file, assigns the head to the controller, initializes
 * it, sets tuning values for each supported axis and pushes the configuration to the controller.
 */
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using System;

namespace ScanHead {
    class Program {
        static void Main(string[] args) {
            Console.WriteLine("\n\nScanHead\n--------\n\n");

            // Any argument count other than exactly one, including none, selects interactive mode,
            // which prompts for the address and later waits for a key.
            bool manualRun = !(args.Length == 1);
            string ipAddress;
            if (manualRun) {
                Console.WriteLine("Enter SP-ICE-3 IP address");
                ipAddress = Console.ReadLine();
            } else {
                ipAddress = args[0];
            }

            // The using block disposes the API when it ends, also when a step throws.
            using (MarkerAPI mApi = new MarkerAPI()) {
                // Instanciates device objects for the SPICE3 controller and the scan head
                BaseScanController spice3 = (BaseScanController)mApi.DeviceManager.AddDevice("Primary SPICE3", typeof(SPICE3Device));
                GenericScanHead scanHead = (GenericScanHead)mApi.DeviceManager.AddDevice("Primary ScanHead", typeof(GenericScanHead));

                // Set correction file
                string correctionPath = @"..\..\..\MultiPointCorrection\files\corr_file.fc3";
                // The relative path is resolved against the current working directory.
                scanHead.CorrectionFile = correctionPath;

                // Associate the scan head to the controller
                spice3.AssignScanHead(scanHead, 0);
                spice3.IPAddress = ipAddress;
                spice3.EnableLogging = true;

                spice3.Initialize();

                // Tuning
                foreach (Axes axes in scanHead.SupportedTuningAxes) {
                    // Set tunning for the axes
                    scanHead.AxesStateMap[axes].Tunings[0].AxisParameter.TrackingError = 100;
                    scanHead.AxesStateMap[axes].Tunings[0].AxisParameter.AccelerationTime = 200;
                }

                // Update tunings and correction on the controller
                spice3.UpdateScanHeadConfiguration();

                // In interactive mode this keeps the console open before the API is disposed.
                if (manualRun) {
                    Console.WriteLine("Press any key to continue");
                    Console.ReadKey();
                }
            }
        }
    }
}
