/*
 * Lists horizontal alignment choices, with None as the zero default.
 */
namespace OBNELIN.Marker.GUI.Renderer2D
{
    public enum HorizontalAlignmentType
    {
        None = 0,
        Left = 1,
        Center = 2,
        Right = 3,
    }
}
