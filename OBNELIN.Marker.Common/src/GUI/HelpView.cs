/*
 * Declares HelpView, which holds only the string constant SuffixVision.
 */
namespace OBNELIN.Marker.Common.GUI
{
    public class HelpView
    {
        public const string SuffixVision = "@VISION";
    }
}
