/*
 * Abstract automation for writing to a serial port. It holds its own serial controller, a port
 * name, a list of text items to send and a delay, and it tags itself WriteSerialPort. It reports
 * that it can run on the controller only when one is set whose feature set contains that type.
 */
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement
{
    [JobElementPluginMetadata(null, "Port", 100)]
    public abstract class BaseWriteSerialPortAutomation : BaseOnHardwareAutomation<Guid>
    {
        protected BaseWriteSerialPortAutomation() : base()
        {
            this.ScanControllerAutomationFeatureType = ScanControllerAutomationFeatureType.WriteSerialPort;
        }

        private BaseSerialController _controller;
        /// <summary>
        /// Declared here because this class derives directly from BaseOnHardwareAutomation rather
        /// than from a port-automation base.
        /// </summary>
        public BaseSerialController Controller { get => _controller; set => UpdateField(ref _controller, value); }
        private string _portName;
        public string PortName { get => _portName; set => UpdateField(ref _portName, value); }

        /// <summary>
        /// It has no initializer here and no change notification, so it stays null until assigned.
        /// </summary>
        public IList<SerialPortTextData> PortValues { get; set; }

        private int _delay;
        public int Delay { get => _delay; set => UpdateField(ref _delay, value); }
        public override bool CanRunOnScanController => this.Controller != null && this.Controller.AutomationFeatureSet.Contains(this.ScanControllerAutomationFeatureType);
    }
}
