/*
 * Marks an element that has a settable log file path.
 */
namespace OBNELIN.Marker.JobElement
{
	public interface IMarkableElementWithLogFile
	{
		string LogPath { get; set; }
	}
}
