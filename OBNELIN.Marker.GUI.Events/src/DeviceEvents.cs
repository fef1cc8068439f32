using System.Collections.ObjectModel;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanHead;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Events
{
    // Devices, laser and pointer, previews, pen sets.

    public class DevicesChangedEvent : PubSubEvent { }
    public class DeviceDeletedEvent : PubSubEvent<BaseDeviceController> { }
    public class HandleErrorEvent : PubSubEvent<HandleErrorEventArgs> { }
    /// <summary>Payload: the configuration file to write.</summary>
    public class ExportDeviceConfigurationEvent : PubSubEvent<string> { }
    /// <summary>Payload: the configuration file to read.</summary>
    public class ImportDeviceConfigurationEvent : PubSubEvent<string> { }
    /// <summary>Payload: the scan controller's name and the two scan heads' names.</summary>
    public class AssignScanHeadsEvent : PubSubEvent<(string Controller, string Head1, string Head2)> { }
    /// <summary>Payload: the error message, empty when the heads were assigned.</summary>
    public class ScanHeadsAssignedEvent : PubSubEvent<string> { }
    public class ShowFocusTesterEvent : PubSubEvent<(ObservableCollection<double> Bias, BaseScanHead ScanHead)> { }
    public class ArmLaserEvent : PubSubEvent { }
    public class DisarmLaserEvent : PubSubEvent { }
    /// <summary>Payload: whether the laser is armed.</summary>
    public class LaserArmedEvent : PubSubEvent<bool> { }
    public class EnablePointerEvent : PubSubEvent { }
    public class DisablePointerEvent : PubSubEvent { }
    /// <summary>Payload: whether the pointer is enabled.</summary>
    public class PointerEnabledEvent : PubSubEvent<bool> { }
    public class StartPreviewEvent : PubSubEvent { }
    public class StopPreviewEvent : PubSubEvent { }
    /// <summary>Payload: whether the preview is to run.</summary>
    public class TogglePreviewEvent : PubSubEvent<bool> { }
    /// <summary>Payload: whether the preview runs.</summary>
    public class PreviewToggledEvent : PubSubEvent<bool> { }
    public class PreviewFinishedEvent : PubSubEvent { }
    /// <summary>Payload: maximum laser power, preview mode (0..4) and preview speed.</summary>
    public class SetPreviewParametersEvent : PubSubEvent<(bool MaximumLaserPower, int PreviewMode, double PreviewSpeed)> { }
    public class PreviewParametersSetEvent : PubSubEvent { }
    /// <summary>Payload: the configuration level the new pen set belongs to.</summary>
    public class AddPenSetEvent : PubSubEvent<ConfigurationLevel> { }
}
