using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.GUI.Renderer2D.Views;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>
/// The frame drawn around the selected job element panel (or group panel) on the 2D canvas. It
/// keeps the selection's rotation and transform center between renders; Redraw asks the canvas to
/// render again, and a muted adorner draws nothing while a drag is under way.
/// </summary>
internal class ResizingAdorner : Adorner, IDisposable
{
    private static readonly Pen _framePen = new Pen(Brushes.DodgerBlue, 1);

    private bool _mute;

    public ResizingAdorner(UIElement adornedElement) : base(adornedElement)
    {
    }

    public ResizingAdorner(UIElement adornedElement, List<JobElementHolder> jobElementHolders, double zoom, double pixelToUm,
        bool enableManipulation, dvec2 origin, MainWorkspaceViewModel mainWorkspaceViewModel, bool isSingleJobElement,
        object workspaceAdorner, Workspace2DCanvas canvas) : base(adornedElement)
    {
        IsHitTestVisible = enableManipulation;
    }

    public event Action Redraw;

    public double Rotation { get; private set; }

    public dvec3? TransformCenterWorld { get; private set; }

    public bool Mute
    {
        get => _mute;
        set
        {
            _mute = value;
            InvalidateVisual();
        }
    }

    public void UpdateTransformCenterWorld(dvec3 center, bool redraw)
    {
        TransformCenterWorld = center;
        if (redraw)
            Redraw?.Invoke();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_mute)
            return;
        drawingContext.DrawRectangle(null, _framePen, new Rect(AdornedElement.RenderSize));
    }

    public void Dispose()
    {
        Redraw = null;
    }
}
