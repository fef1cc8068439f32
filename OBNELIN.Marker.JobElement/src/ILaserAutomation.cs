/*
 * Lets an automation be given the laser controller it uses.
 */
using OBNELIN.Marker.Device.LaserController;

namespace OBNELIN.Marker.JobElement
{
	public interface ILaserAutomation
	{
		BaseLaserController Controller { get; set; }
	}
}
