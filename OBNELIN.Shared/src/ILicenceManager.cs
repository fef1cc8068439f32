using System.Collections.Generic;

namespace OBNELIN.Shared
{
    /// <summary>
    /// Licence manager interface
    /// </summary>
    public interface ILicenseManager
    {
        /// <summary>
        /// Activate a new licence(s) from a dongle (.zeta file)
        /// </summary>
        /// <param name="path">Full path to the .zeta file</param>
        string ActivateLicence(string path);
        /// <summary>
        /// Throws an NotLicensedException if feature is not enabled
        /// </summary>
        /// <param name="feature">The feature</param>
        void CheckFeature(LicenseFeature feature);
        /// <summary>
        /// Generate a licence request that is to be sent to Obnelin to activate a licence
        /// </summary>
        /// <param name="path">Full path to the .ser file</param>
        string GenerateLicenceRequest(string path);
        /// <summary>
        /// Get a set of all licences
        /// </summary>
        ISet<(string SN, string ND, LicenseType type)> GetContainters();
        /// <summary>
        /// Get a list of available licence features
        /// </summary>
        IEnumerable<ProductItem> GetProductItems(LicenceProduct product = LicenceProduct.All);
        /// <summary>
        /// Check if a feature is enabled
        /// </summary>
        /// <returns>true if feature is enabled</returns>
        bool IsFeatureEnabled(LicenseFeature feature);
        /// <summary>
        /// Check if a feature is enabled
        /// </summary>
        /// <param name="feature">The licensed feature</param>
        /// <param name="status">out: Status as a string in case feature is not enabled</param>
        /// <returns>true if feature is enabled</returns>
        bool IsFeatureEnabled(LicenseFeature feature, out string status);
        /// <summary>
        /// Return one ore more licence(s): write back the licence into the licence container for further use
        /// </summary>
        /// <param name="ID">The ID of the licence</param>
        void ReturnLicence(string ID);
    }


    /// <summary>
    /// LicenceManager licence features
    /// </summary>
    public enum LicenseFeature
    {
        /// <summary>
        /// Zero is the enum default, so an uninitialised feature value reads as None.
        /// </summary>
        None = 0,
        /// <summary>
        /// Entitles to the C# SDK
        /// </summary>
        SDK = 1,
        /// <summary>
        /// Entitles to the GUI of the ECU and Multi-ECU
        /// </summary>
        GUI = 2,
        /// <summary>
        /// Entitles to the C# SDK optimize extensions
        /// </summary>
        SDKOptimize = 3,
        /// <summary>
        /// Enables the JobDefinitionToProcessdata converter
        /// </summary>
        weldMARKJobDefinitionConverter = 4,
        /// <summary>
        /// Enables the ClickAndTeach feature of native laserappz runtime software
        /// </summary>
        ClickAndTeach = 5,
        /// <summary>
        /// Enables the ProcessDataAnalyzer of native laserappz runtime software
        /// </summary>
        ProcessDataAnalyzer = 6,
        /// <summary>
        /// Enables the Sensor interface of the ProcessDataAnalyzer of native laserappz runtime software
        /// </summary>
        ProcessDataAnalyzerSensorInterface = 7,
        /// <summary>
        /// Enables the Scan Field Calibration single Field functionality of native laserappz runtime software
        /// </summary>
        ScanFieldCalibratorSingleField = 8,
        /// <summary>
        /// Enables the Scan Field Calibration MultiField functionality of native laserappz runtime software
        /// </summary>
        ScanFieldCalibratorMultiField = 9,
        /// <summary>
        /// Entitles to the GUI of the marker
        /// </summary>
        MarkerGui = 10,
        /// <summary>
        /// Entitles to the C# SDK of the marker
        /// </summary>
        MarkerSdk = 11,
        /// <summary>
        /// Enables the customer specific user interface
        /// </summary>
        CustomUst = 12,
        /// <summary>
        /// Enables the optical calibration of the ClickAndTeach plugin
        /// </summary>
        ObrotorOpticalCalibration = 13,
    }

    /// <summary>
    /// Type of the licence
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// protected by hardware
        /// </summary>
        Dongle,
        /// <summary>
        /// protected by software
        /// </summary>
        Software
    }
}
