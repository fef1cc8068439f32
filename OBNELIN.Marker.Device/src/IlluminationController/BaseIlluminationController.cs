/*
 * Base class for illumination device controllers. Subclasses supply a display name, and callers
 * may set a free-form controller ID. Listeners can be notified through a public dirty-event
 * delegate field, and the controller reports that it supports connected status.
 */
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.GUI;
using OBNELIN.Marker.Profile.Model;
using SimpleValidator;
using SimpleValidator.Results;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.Marker.Device.IlluminationController
{
    public abstract class BaseIlluminationController : BaseDeviceController
    {
        public delegate void IsDirtyEvent();

        public IsDirtyEvent IsDirtyEventHandler;

        public abstract string ControllerDisplayName { get; }

        public string ControllerID
        {
            get => _controllerID;
            set => _controllerID = value;
        }

        private string _controllerID;

        public override bool HasConnectedStatus => true;
    }
}
