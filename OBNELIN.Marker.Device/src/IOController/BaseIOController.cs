using System;
using System.Collections.Generic;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Device.ScanController;

namespace OBNELIN.Marker.Device.IOController
{
    /// <summary>
    /// Base for I/O drivers. Ports and AutomationFeatureSet start empty and cannot be replaced, so
    /// subclasses fill them in place.
    /// </summary>
    public abstract class BaseIOController : BaseDeviceController
    {
        /// <summary>
        /// The automation features of the current IO controller
        /// </summary>
        public ISet<ScanControllerAutomationFeatureType> AutomationFeatureSet { get; }

        /// <summary>
        /// All available ports for the current IO controller
        /// </summary>
        public IList<PortDefinition> Ports { get; }

        protected BaseIOController()
        {
            Ports = new List<PortDefinition>();
            AutomationFeatureSet = new HashSet<ScanControllerAutomationFeatureType>();
        }

        /// <summary>
        /// Reads the state of a single port 
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public abstract bool ReadPortN(PortDefinition port);

        /// <summary>
        /// Reads the state of a port group
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public abstract uint ReadPort(PortDefinition port);

        /// <summary>
        /// Writes a value to a port
        /// </summary>
        /// <param name="port"></param>
        /// <param name="value"></param>
        /// <param name="pulseWidth"></param>
        /// <param name="setupTime"></param>
        /// <param name="condition"></param>
        /// <param name="parentListGuid"></param>
        /// <returns></returns>
        public abstract Guid WritePortN(PortDefinition port, bool value, int pulseWidth, int setupTime, IOPortCondition condition, Guid? parentListGuid);
        /// <summary>
        /// Same parameters as WritePortN, but writes a whole port group as an unsigned value.
        /// </summary>
        public abstract Guid WritePort(PortDefinition port, uint value, int pulseWidth, int setupTime, IOPortCondition condition, Guid? parentListGuid);
        public abstract Guid TogglePort(PortDefinition port, uint mask, IOPortCondition condition, Guid? parentListGuid);

        /// <summary>
        /// The Guid follows the parentListGuid convention of the laser calls. The meaning of the
        /// bool is left to the implementation.
        /// </summary>
        public abstract (Guid, bool) WaitForExternalStart(double timeout, IOPortCondition condition, Guid? parentListGuid);
        public abstract (Guid, bool) WaitPort(PortDefinition port, uint value, double timeout, IOPortCondition condition, Guid? parentListGuid);
    }
}
