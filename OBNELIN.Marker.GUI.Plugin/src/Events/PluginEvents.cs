/*
 * Declares Prism pub/sub events that pass this assembly's pen set and device view models between
 * publishers and subscribers, plus the payload used to refresh the pens panel. Each event class
 * adds no members to PubSubEvent; what sets them apart is their type, which GetEvent looks up, and
 * their payload. SharedPenSetService publishes PenSetSwitching each time its active pen set is
 * assigned.
 */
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
    /// <summary>
    /// SharedPenSetService publishes this with both flags false, after reinitializing its view
    /// model from the new pen set.
    /// </summary>
    public class PenSetSwitching : PubSubEvent<(PenSetViewModel penSetViewModel, bool isToggleMode, bool forceRefresh)> { }
}

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// This event sits in the Views namespace, unlike the others, so subscribers must name it from
    /// there.
    /// </summary>
    public class PenAddedEvent : PubSubEvent<PenSetViewModel> { }
}

namespace OBNELIN.Marker.GUI.Plugin.Events
{
    /// <summary>
    /// What the pens panel shows after the selection changed: the pen set's name and level, the
    /// resolved pens, where the user can step up or down, and the pens in use.
    /// </summary>
    public class SharedPenSetRefreshingEventArgs
    {
        public string PenSetName { get; set; }
        public string PenSetCategory { get; set; }
        public OBNELIN.Marker.Common.PenSet ResolvedPenSet { get; set; }
        public System.Guid BasePenSetID { get; set; }
        public string UpName { get; set; }
        public string DownName { get; set; }
        public bool CanGoUp { get; set; }
        public bool CanGoDown { get; set; }
        public bool IsToggle { get; set; }
        public bool ForceRefresh { get; set; }
        /// <summary>
        /// The four sets are getter-only and start empty, so a publisher fills them in place rather
        /// than replacing them.
        /// </summary>
        public System.Collections.Generic.HashSet<int> ContourPenNumbers { get; } = new System.Collections.Generic.HashSet<int>();
        public System.Collections.Generic.HashSet<int> FillingPenNumbers { get; } = new System.Collections.Generic.HashSet<int>();
        public System.Collections.Generic.HashSet<int> OtherContourPenNumbers { get; } = new System.Collections.Generic.HashSet<int>();
        public System.Collections.Generic.HashSet<int> OtherFillingPenNumbers { get; } = new System.Collections.Generic.HashSet<int>();
    }

    /// <summary>
    /// Subscribers receive the whole args object, so any set left unfilled reaches them empty.
    /// </summary>
    public class RefreshSharedPenSetEvent : PubSubEvent<SharedPenSetRefreshingEventArgs> { }
}
