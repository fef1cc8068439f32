using System.Windows.Media;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
	/// <summary>
	/// Interface used to iterate over the polymorph FoundObject-Details ViewModel structure
	/// </summary>
	public interface IFoundObject
	{
		/// <summary>
		/// Selected unit, i.e. what a single found object represents (Pixel, Calibration, Microns, Marker Units). 
		/// </summary>
		BaseFoundImageProcessingObject.FoundObjectUnits ObjectUnit { get; set; }
		/// <summary>
		/// Collection of fields defined for current specification
		/// </summary>
		FoundObjectProperty[] ObjectFields { get; }
		/// <summary>
		/// Fields selected for filtering
		/// </summary>
		string[] FilterFields { get; set; }
		/// <summary>
		/// Formatted text used for displaying single found object
		/// </summary>
		string ObjectText { get; }
		/// <summary>
		/// Title for found object
		/// </summary>
		string ObjectTypeTitle { get; }
		/// <summary>
		/// Color that overrides default visualization highlight
		/// </summary>
		Color? ObjectColor { get; }
	}
}
