/*
 * Bundles a built-in-tuning-data flag with a per-axis map pairing scan head information and axis
 * state; the map starts empty, and its public setter allows it to be replaced.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    using System.Collections.Generic;

    using OBNELIN.Marker.Common;

    public class RefreshTuningResultWrapper
    {
        public bool HasBuiltInTuningData { get; set; }

        public IDictionary<Axes, (ScanHeadInformationViewModel, AxisStateViewModel)> TuningMap { get; set; }

        public RefreshTuningResultWrapper()
        {
            TuningMap = new Dictionary<Axes, (ScanHeadInformationViewModel, AxisStateViewModel)>();
        }
    }
}
