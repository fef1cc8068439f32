/*
 * Holds the rectangle selection mode to switch to, set after construction.
 */
using OBNELIN.Marker.GUI.Events;

namespace OBNELIN.Marker.ClickAndTeachPlugin.JobElements
{
    public class ClickAndTeachSelectionModeArgument
    {
        public RectangleSelectionMode NewMode { get; set; }

        public ClickAndTeachSelectionModeArgument()
        {

        }
    }
}
