/*
 * Abstract and empty; it only fixes the generic argument of BaseOnHardwareAutomation to Guid.
 */
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.ScanController;
using System;

namespace OBNELIN.Marker.JobElement
{
    [JobElementPluginMetadata(null, "Port", 100)]
    public abstract class BaseScanControllerAutomationWithListJobElement : BaseOnHardwareAutomation<Guid>
    {
    }
}
