/*
 * Lets an automation be given the scan head it uses.
 */
using OBNELIN.Marker.Device.ScanHead;

namespace OBNELIN.Marker.JobElement
{
	public interface IScanHeadAutomation
	{
		BaseScanHead ScanHead { get; set; }
	}
}
