/*
 * Lists vertical alignment choices, with None as the zero default.
 */
namespace OBNELIN.Marker.GUI.Renderer2D
{
    public enum VerticalAlignmentType
    {
        None = 0,
        Top = 1,
        Middle = 2,
        Bottom = 3,
    }
}
