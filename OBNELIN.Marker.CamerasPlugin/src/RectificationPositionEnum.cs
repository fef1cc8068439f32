/*
 * Names the nine cells of a three-by-three grid, bottom row first, left to right.
 */
namespace OBNELIN.Marker.CamerasPlugin
{
    public enum RectificationPositionEnum
    {
        /// <summary>
        /// Implicit values run 0 (BottomLeft) to 8 (TopRight).
        /// </summary>
        BottomLeft,
        BottomMiddle,
        BottomRight,
        MiddleLeft,
        MiddleMiddle,
        MiddleRight,
        TopLeft,
        TopMiddle,
        TopRight
    }
}
