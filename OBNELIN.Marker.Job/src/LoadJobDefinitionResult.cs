using System.Collections.Generic;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Job
{
    /// <summary>
    /// Result of LoadJobDefinition.
    /// </summary>
    public class LoadJobDefinitionResult
    {
        /// <summary>
        /// Gets or sets the Job, if loaded.
        /// </summary>
        public JobDefinition JobDefinition { get; set; }

        /// <summary>
        /// Gets or sets the List of missing <see cref="IMarkableJobElement"/>s of the Job that could not be loaded.
        /// </summary>
        public IList<Metadata> MissingJobElements { get; set; }

        /// <summary>
        /// Gets or sets the List of missing Bitmaps of the Job that could not be loaded.
        /// </summary>
        public IList<string> MissingBitmaps { get; set; }

        /// <summary>
        /// Gets or sets the Map of missing DeviceControllers of the Job that could not be loaded.
        /// The keys represent the DeviceControllers.
        /// The values represent the matching ProfileControllers from the Profile.
        /// </summary>
        public IDictionary<object, IList<object>> MissingDeviceControllerAndPortmappingsMap { get; set; }

        /// <summary>
        /// Gets or sets the user warnings.
        /// </summary>
        public string Warnings { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadJobDefinitionResult"/> class.
        /// </summary>
        public LoadJobDefinitionResult()
        {
            // Only the two lists start out empty. The device-controller map and Warnings stay null
            // until they are set.
            MissingJobElements = new List<Metadata>();
            MissingBitmaps = new List<string>();
        }
    }
}
