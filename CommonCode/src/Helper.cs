/*
 * Builds one marking setup through the marker API. It registers a SPICE3 scan controller, a
 * generic scan head and a CO2 laser controller with the device manager, then configures each one.
 * It attaches the head and the laser to the controller and initializes the controller last, once
 * every property and assignment is in place. The three devices come back to the caller through out
 * parameters.
 */
using OBNELIN.Marker;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.Devices.Laser;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
using OBNELIN.MarkerPlugin.Devices.ScanHead;

namespace CommonCode
{
    public static class Helper
    {
        /// <summary>
        /// Each out value is a cast of what AddDevice returns, so a device of another type makes
        /// the cast throw.
        /// </summary>
        public static void CreateScannerScanheadAndLaser(MarkerAPI markerAPI, string ipAddress, string correctionFile, out BaseScanController scanController, out GenericScanHead scanHead, out BaseLaserController laserController)
        {
            // Create unassigned devices
            scanController = (BaseScanController)markerAPI.DeviceManager.AddDevice("Primary SPICE3", typeof(SPICE3Device));
            scanHead = (GenericScanHead)markerAPI.DeviceManager.AddDevice("ScanHead", typeof(GenericScanHead));
            laserController = (BaseLaserController)markerAPI.DeviceManager.AddDevice("CO2Laser", typeof(CO2LaserDevice));

            // Add correction file
            if (string.IsNullOrEmpty(correctionFile) == false)
            {
                // A null or empty path leaves the scan head's existing correction file unchanged.
                scanHead.CorrectionFile = correctionFile;
            }

            // Set scan head properties
            scanHead.Orientation = OBNELIN.Marker.Device.ScanHead.Orientation.orientationA;
            scanHead.IgnoredProperties = ScannerProperties.NONE | ScannerProperties.FillModulationFrequency | ScannerProperties.MaximumLaserSignalFrequency;

            // Set scan controller properties
            scanController.IPAddress = ipAddress;
            scanController.EnableLogging = true;

            // Assign scanhead to scan controller
            scanController.AssignScanHead(scanHead, 0);

            // Add laser controller to scan controller
            scanController.LaserController = laserController;

            // Set laser profile properties
            scanController.LaserController.LaserProfile.HotPowerTarget = PowerTarget.tubecurrent;
            // The laser profile is reached through the controller, so it must run after the laser
            // controller is attached.
            scanController.LaserController.LaserProfile.FpsPolarity = Polarity.LPD_OFF;
            scanController.LaserController.LaserProfile.GatePolarity = Polarity.LPD_OFF;
            scanController.LaserController.LaserProfile.LMPolarity = Polarity.LPD_OFF;

            // Initialize scan controller
            scanController.Initialize();
        }
    }
}
