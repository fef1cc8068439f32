using Emgu.CV;

namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// Makes sure the OpenCV library the camera image processing runs on is loaded, and logs the
    /// outcome through the camera's logger.
    /// </summary>
    internal class OpenCvInit
    {
        public OpenCvInit(Action<string, Exception> info, Action<string, Exception> error)
        {
            try
            {
                if (CvInvoke.CheckLibraryLoaded())
                {
                    info("OpenCV library loaded.", null);
                }
                else
                {
                    error("OpenCV library could not be loaded.", null);
                }
            }
            catch (Exception ex)
            {
                error("OpenCV library could not be loaded.", ex);
            }
        }
    }
}
