using OBNELIN.Marker.Device.IOController;
using OBNELIN.SPICE3;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Places a logical port of the IO controller on a physical port of the card.
    /// </summary>
    public class PortMapItem
    {
        public PortDefinition LogicalPort { get; set; }

        public IOPort PhysicalPort { get; set; }

        /// <summary>
        /// The first physical pin of the logical port; kept in the logical port.
        /// </summary>
        public int StartingBitOffset
        {
            get => LogicalPort.StartingBitOffset;
            set => LogicalPort.StartingBitOffset = value;
        }
    }
}
