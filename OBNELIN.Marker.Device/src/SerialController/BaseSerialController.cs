using System;
using System.Collections.Generic;
using OBNELIN.Marker.Device.ScanController;

namespace OBNELIN.Marker.Device.SerialController
{
    /// <summary>
    /// A plugin devices connecting via serial port must inherit from this class.
    /// </summary>
    public abstract class BaseSerialController : BaseDeviceController
    {
        /******************************************************************************************/
        #region Delegates
        /******************************************************************************************/

        /// <summary>
        /// Delegate for writing text data to a serial port. This allows a using plugin to register the delegate to be able to execute it.
        /// </summary>
        public Func<string, IList<SerialPortTextData>, int, IOPortCondition, Guid?, Guid> WriteLineTextDelegate { get; set; }
        /// <summary>
        /// Delegate for writing binary data to a serial port. This allows a using plugin to register the delegate to be able to execute it.
        /// </summary>
        public Func<string, IList<SerialPortBinaryData>, int, IOPortCondition, Guid?, Guid> WriteLineBinaryDelegate { get; set; }
        /// <summary>
        /// Delegate invoked by <see cref="SetSerialConfig"/>. This allows a using plugin to register the delegate to be able to execute it.
        /// </summary>
        public Action SetSerialConfigDelegate { get; set; }

        #endregion

        /******************************************************************************************/
        #region Constructors
        /******************************************************************************************/

        protected BaseSerialController()
        {
            // Both collections exist from construction and cannot be replaced, because they have
            // no setters. Their contents can still be changed.
            Ports = new List<SerialPortDefinition>();
            AutomationFeatureSet = new HashSet<ScanControllerAutomationFeatureType>();
        }

        #endregion

        /******************************************************************************************/
        #region Methods
        /******************************************************************************************/

        /// <summary>
        /// Register a list of string data being written to a defined serial port.
        /// </summary>
        public abstract Guid WritePort(string portName, IList<SerialPortTextData> values, int delay, IOPortCondition condition = null, Guid? parentListGuid = null);
        /// <summary>
        /// Register a list of byte[] arrays being written to a defined serial port.
        /// </summary>
        public abstract Guid WritePort(string portName, IList<SerialPortBinaryData> values, int delay, IOPortCondition condition = null, Guid? parentListGuid = null);
        /// <summary>
        /// Applies new serial settings. The handeling of the exception need to be dealt with be the implementation.
        /// </summary>
        public virtual void SetSerialConfig()
        {
            // Nothing happens unless a plugin has registered the delegate.
            SetSerialConfigDelegate?.Invoke();
        }

        #endregion

        /******************************************************************************************/
        #region Properties
        /******************************************************************************************/

        public ISet<ScanControllerAutomationFeatureType> AutomationFeatureSet { get; }

        /// <summary>
        /// A list of serial ports defined in the device.
        /// </summary>
        public virtual IList<SerialPortDefinition> Ports { get; }

        #endregion
    }
}
