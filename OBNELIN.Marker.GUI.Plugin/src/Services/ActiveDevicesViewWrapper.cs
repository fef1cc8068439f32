/*
 * Pairs a default scan controller name with the active device controller metadata groups.
 */
using System.Collections.Generic;

namespace OBNELIN.Marker.GUI.Plugin.Services {
    internal class ActiveDevicesViewWrapper {
        public string DefaultScanControllerName { get; set; }
        public IList<DeviceControllerMetadataGroup> ActiveDeviceGroups { get; set; }
    }
}
