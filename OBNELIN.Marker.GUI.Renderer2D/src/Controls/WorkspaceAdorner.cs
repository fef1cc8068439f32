using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>
/// The adorner over the whole 2D workspace: it frames the workspace while an element is edited
/// and draws nothing while muted (during a drag) or while a render is under way.
/// </summary>
internal class WorkspaceAdorner : Adorner
{
    private static readonly Pen _editFramePen = new Pen(Brushes.Orange, 2);

    private bool _mute;
    private bool _isRendering;
    private bool _isEditMode;

    public WorkspaceAdorner(UIElement adornedElement) : base(adornedElement)
    {
        IsHitTestVisible = false;
    }

    public bool Mute
    {
        get => _mute;
        set
        {
            _mute = value;
            InvalidateVisual();
        }
    }

    public void UpdateStatus(bool isRendering, bool isEditMode)
    {
        _isRendering = isRendering;
        _isEditMode = isEditMode;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_mute || _isRendering || !_isEditMode)
            return;
        drawingContext.DrawRectangle(null, _editFramePen, new Rect(AdornedElement.RenderSize));
    }
}
