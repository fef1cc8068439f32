namespace OBNELIN.Marker.JobElement.ImageProcessing
{
	/// <summary>
	/// Allows ImageProcessing plugins to change camera lighting configuration or the camera itself.
	/// </summary>
	public interface ICameraAndIlluminationHolder
	{
		/// <summary>
		/// Camera and illumination controller are both selected by string ID.
		/// </summary>
		void ChangeCamera(string cameraId);
		void ChangeIlluminationController(string illuminationControllerId);
	}
}
