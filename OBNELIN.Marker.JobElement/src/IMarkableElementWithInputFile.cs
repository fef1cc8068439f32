/*
 * Marks an element that has a settable input file path.
 */
namespace OBNELIN.Marker.JobElement
{
	public interface IMarkableElementWithInputFile
	{
		string FilePath { get; set; }
	}
}
