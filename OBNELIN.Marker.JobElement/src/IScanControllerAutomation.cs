/*
 * Lets an automation be given a scan controller, which may be null.
 */
using OBNELIN.Marker.Device.ScanController;

namespace OBNELIN.Marker.JobElement
{
	public interface IScanControllerAutomation
	{
		BaseScanController? Controller { get; set; }
	}
}
