/*
 * Loads device configuration from devices.json in the shared OBNELIN/OBROTOR data folder, prints
 * any devices that failed to load, then initializes each loaded scan controller while the
 * MarkerAPI is still open.
 */
using OBNELIN.Marker;
using System;
using System.IO;
using System.Linq;
using Device = OBNELIN.Marker.Device;

namespace ConfigurationFromGUI
{
    class Program
    {
        static void Main(string[] args)
        {
            string commonApplicationDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBNELIN", "OBROTOR");
            string localApplicationDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBNELIN", "OBROTOR");
            // The API is disposed when this block ends, so all device work must stay inside it.
            using (MarkerAPI markerAPI = new MarkerAPI(commonApplicationDataDirectory, localApplicationDataDirectory))
            {
                string deviceConfigPath = Path.Combine(commonApplicationDataDirectory, "Configurations", "devices.json");
                var fails = markerAPI.DeviceManager.LoadConfiguration(deviceConfigPath, true);
                // Load failures don't stop the program, and the devices that did load are still
                // initialized below.
                if (fails.Any())
                {
                    Console.WriteLine("Could not load the following devices:");
                    foreach (var fail in fails)
                    {
                        Console.WriteLine($"\t{fail}");
                    }
                }

                // OfType skips every device not derived from BaseScanController.
                foreach (var scanController in markerAPI.DeviceManager.Devices.OfType<Device.ScanController.BaseScanController>())
                {
                    scanController.Initialize();
                }
            }
        }
    }
}
