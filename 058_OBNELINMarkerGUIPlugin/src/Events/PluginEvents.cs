using OBNELIN.Marker.GUI.Plugin.Views;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Plugin.Events
{
    // Events whose payloads are this assembly's view models (published and subscribed by 057, 058, 059).
    public class DefaultPenPropertyChanged : PubSubEvent<PenSetViewModel> { }
    public class PenSetViewModelAsActiveRequesting : PubSubEvent<PenSetViewModel> { }
    public class PenSetViewModelDeleting : PubSubEvent<PenSetViewModel> { }
    public class PenSetViewModelReinitializing : PubSubEvent<PenSetViewModel> { }
    public class PenUnPinned : PubSubEvent<PenSetViewModel> { }
    public class DeviceAdded : PubSubEvent<DeviceControllerViewModel> { }
    public class DeviceUpdated : PubSubEvent<DeviceControllerViewModel> { }
    public class ShowDeviceUIRequested : PubSubEvent<DeviceControllerViewModel> { }
    public class PenSetSwitching : PubSubEvent<(PenSetViewModel penSetViewModel, bool isToggleMode, bool forceRefresh)> { }
}

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public class PenAddedEvent : PubSubEvent<PenSetViewModel> { }
}
