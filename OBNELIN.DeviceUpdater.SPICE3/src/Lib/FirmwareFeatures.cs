using System;
using System.ComponentModel;

namespace OBNELIN.DeviceUpdater.SPICE3.Lib
{
    /// <summary>
    /// Features of a card's firmware that matter when updating it.
    /// </summary>
    [Flags]
    public enum FirmwareFeatures
    {
        None = 0,

        [Description("PCIe timing (SP301123)")]
        PCIeTimingSP301123 = 1,
    }
}
