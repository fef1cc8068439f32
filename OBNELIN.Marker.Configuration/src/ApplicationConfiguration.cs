using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using System.ComponentModel;
using OBNELIN.Marker.Permission;

namespace OBNELIN.Marker.Configuration
{
    /// <summary>
    /// Application configuration that includes all configurations
    /// </summary>
    public class ApplicationConfiguration
    {
        /// <summary>
        /// Application data directory to store log files and other user data files
        /// </summary>
        public string ApplicationDataDirectory { get; set; }

        /// <summary>
        /// Directory that holds the JSON configuration files
        /// </summary>
        public string ConfigurationDirectory { get; internal set; }

        /// <summary>
        /// All pen sets configuration
        /// </summary>
        public PenSetsConfiguration PenSetsConfiguration { get; private set; }

        /// <summary>
        /// Logger configuration
        /// </summary>
        public LoggerConfiguration LoggerConfiguration { get; private set; }

        /// <summary>
        /// Language of the application GUI
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// Indicates whether to validate the closed paths
        /// </summary>
        public bool ValidatePathsClosed { get; set; }
        /// <summary>
        /// Indicates whether to validate the wobble pen settings
        /// </summary>
        public bool ValidateWobblePenSettings { get; set; }
        /// <summary>
        /// Indicates whether to validate the mark on the fly pen settings
        /// </summary>
        public bool ValidateMotfSettings { get; set; }
        /// <summary>
        /// Indicates whether to validate the image geometry
        /// </summary>
        public bool ValidateGeometry { get; set; } = true;
        /// <summary>
        /// Indicates whether to validate the laser pen settings
        /// </summary>
        public bool ValidateLaserPenSettings { get; set; } = true;
        /// <summary>
        /// Indicates whether to validate the scanner pen settings
        /// </summary>
        public bool ValidateScannerPenSettings { get; set; } = true;
        /// <summary>
        /// Indicates whether to validate the Ramping power settings
        /// </summary>
        public bool ValidateRampingPenSettings { get; set; } = true;
        /// <summary>
        /// Indicates whether to use default job file location to persist the settings
        /// </summary>
        public bool UseJobTemplate { get; set; }

        public bool UseDefaultJobFile { get; set; }
        public bool UseCustomerLogging { get; set; }

        public string DefaultJobFile { get; set; }

        /// <summary>
        /// License server URL
        /// </summary>
        public string LicenceServer { get; set; }

        /// <summary>
        /// Indicates whether to set the power to 0 W after the geometry is executed
        /// </summary>
        public bool ZeroPowerAfterExecution { get; set; }

        /// <summary>
        /// Indicates whether and how the laser will be auto disarmed
        /// </summary>
        public AutoDisarmMode AutoDisarmLaser { get; set; }

        /// <summary>
        /// Authentication type for accessing the license server
        /// </summary>
        public AuthenticationType AuthenticationType { get; set; }

        /// <summary>
        /// Initializes a new <see cref="ApplicationConfiguration"/> with all dependencies are injected
        /// </summary>
        public ApplicationConfiguration()
        {
            // The constructor resolves both sub-configurations, so CopyFrom and InitializeDefault
            // can use LoggerConfiguration and PenSetsConfiguration without null checks.
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            LoggerConfiguration = InstanceResolver.Create<LoggerConfiguration>();
            PenSetsConfiguration = InstanceResolver.Create<PenSetsConfiguration>();
        }

        /// <summary>
        /// Copies into this instance and its existing sub-configuration objects instead of
        /// replacing them, so references already held to LoggerConfiguration or
        /// PenSetsConfiguration keep seeing the new values. Returns this for chaining. The source
        /// must not be null.
        /// </summary>
        public ApplicationConfiguration CopyFrom(ApplicationConfiguration source)
        {
            ConfigurationDirectory = source.ConfigurationDirectory;
            ApplicationDataDirectory = source.ApplicationDataDirectory;
            ValidateScannerPenSettings = source.ValidateScannerPenSettings;
            ValidateLaserPenSettings = source.ValidateLaserPenSettings;
            ValidateRampingPenSettings = source.ValidateRampingPenSettings;
            ValidateWobblePenSettings = source.ValidateWobblePenSettings;
            ValidateMotfSettings = source.ValidateMotfSettings;
            ValidateGeometry = source.ValidateGeometry;
            ValidatePathsClosed = source.ValidatePathsClosed;
            UseJobTemplate = source.UseJobTemplate;
            UseDefaultJobFile = source.UseDefaultJobFile;
            DefaultJobFile = source.DefaultJobFile;
            Language = source.Language;

            // ApplySettings refills the existing Levels set but assigns Layout by reference, so
            // both configurations then share one EscapedText.
            LoggerConfiguration.ApplySettings(source.LoggerConfiguration);

            // The default pen set is updated in place. The list is cleared and refilled with new
            // PenSet copies, so the two configurations share no PenSet in the list.
            PenSetsConfiguration.DefaultPenSet.CopyFrom(source.PenSetsConfiguration.DefaultPenSet, false);
            PenSetsConfiguration.ClearPenSet();
            foreach (var item in source.PenSetsConfiguration.PenSets)
                PenSetsConfiguration.AddPenSet(new PenSet().CopyFrom(item, false));
            // Assigned only after the list is rebuilt, so the index refers to the copied pen sets.
            PenSetsConfiguration.ActivePenSetIndex = source.PenSetsConfiguration.ActivePenSetIndex;

            LicenceServer = source.LicenceServer;
            AuthenticationType = source.AuthenticationType;
            ZeroPowerAfterExecution = source.ZeroPowerAfterExecution;
            AutoDisarmLaser = source.AutoDisarmLaser;
            UseCustomerLogging = source.UseCustomerLogging;
            return this;
        }

        /// <summary>
        /// Fills only blank values, so anything loaded from file is kept. A whitespace-only
        /// directory or language counts as blank. Returns this for chaining.
        /// </summary>
        internal ApplicationConfiguration InitializeDefault(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(ApplicationDataDirectory))
                ApplicationDataDirectory = rootDirectory;
            LoggerConfiguration.InitializeDefault();
            if (string.IsNullOrWhiteSpace(Language))
                Language = "en";
            return this;
        }
    }
}
