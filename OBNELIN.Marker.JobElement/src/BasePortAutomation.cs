using System;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// An automation step on one port of an I/O controller.
    /// </summary>
    public abstract class BasePortAutomation<T> : BaseOnHardwareAutomation<T>
    {
        private BaseIOController _controller;
        private PortDefinition _portDefinition;

        public BaseIOController Controller { get => _controller; set => UpdateField(ref _controller, value); }

        public PortDefinition PortDefinition { get => _portDefinition; set => UpdateField(ref _portDefinition, value); }

        /// <summary>
        /// Set by the editor to open the settings of the chosen controller.
        /// </summary>
        public Action<BaseIOController> ShowControllerUIDelegate { get; set; }
    }
}
