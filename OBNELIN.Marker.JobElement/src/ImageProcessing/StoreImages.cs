/*
 * Three policies for storing images: never, on error, or always.
 */
namespace OBNELIN.Marker.JobElement.ImageProcessing
{
	public enum StoreImages
	{
		Never,
		OnError,
		Always
	}
}
