/*
 * Names nine rectification positions: bottom row first, each row left to right.
 */
namespace OBNELIN.Marker.CamerasPlugin;

public enum RectificationPositionEnum
{
    /// <summary>
    /// Implicit values run from 0 here to 8 at TopRight.
    /// </summary>
    BottomLeft,
    BottomMiddle,
    BottomRight,
    MiddleLeft,
    MiddleMiddle,
    MiddleRight,
    TopLeft,
    TopMiddle,
    TopRight,
}
