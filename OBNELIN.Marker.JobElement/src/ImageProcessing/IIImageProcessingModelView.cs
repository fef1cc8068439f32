/*
 * Gives access to an underlying model as an untyped object.
 */
namespace OBNELIN.Marker.JobElement.ImageProcessing
{
	public interface IIImageProcessingModelView
	{
		object GetModel();
	}
}
