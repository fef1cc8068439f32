/*
 * Value pair describing a layout-reset request and whether to confirm first.
 */
namespace OBNELIN.Marker.GUI.Common.Events
{
    public record struct ResetLayoutEventEventArgs( LayoutType? LayoutType, bool DoConfirm );
}
