/*
 * Two independent flags, one for the transformation panel and one for job elements.
 */
namespace OBNELIN.Marker.GUI.Common
{
    public class LockTransformationRatio
    {
        public bool TransformationPanel { get; set; }
        public bool JobElement { get; set; }
    }
}
