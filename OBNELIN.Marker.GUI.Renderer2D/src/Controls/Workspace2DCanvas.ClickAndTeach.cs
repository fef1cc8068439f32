using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using SkiaSharp;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

// What the click and teach plug-in shows on the workspace (WorkspaceView hands its events on):
// the cameras' pictures of the scan fields under the job, its regions of interest, and the guide
// lines of its calibrations, which the user drags onto the marked lines. Positions are world
// coordinates, mapped onto the canvas as CanvasToWorld maps back.
internal partial class Workspace2DCanvas
{
    private readonly List<UIElement> _backgroundMapElements = new();
    private readonly List<UIElement> _regionOfInterestElements = new();
    /// <summary>Reports the calibration guide lines' world positions once one was moved; null without a calibration.</summary>
    private Action _guideLinesMoved;
    private Point? _rectangleStart;

    private Point WorldToCanvas(double x, double y) => new(_origin.x + x / _pixelToUm, _origin.y - y / _pixelToUm);

    /// <summary>
    /// Lays each camera picture (scan controller name, width, height, channels, pixels) over that
    /// scan controller's field in the job's workspace configuration (its own field at the centre
    /// when the configuration does not place it), with the picked point's cross hairs. The
    /// pixels are copied at once.
    /// </summary>
    internal void SetBackgroundMap(List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))> pictures)
    {
        foreach (var element in _backgroundMapElements) Children.Remove(element);
        _backgroundMapElements.Clear();
        foreach (var ((name, width, height, channels, pixels), (crossHairs, size, thickness, color)) in pictures)
        {
            var settings = MainWorkspaceViewModel?.WorkspaceConfiguration?.ScanControllers.FirstOrDefault(x => x.Name == name);
            var fieldSize = settings?.FieldSize ?? MainWorkspaceViewModel?.JobDefinition?.GetScanControllers().FirstOrDefault(x => x.PluginMetadata.ShortLabel == name)?.FieldSize;
            if (fieldSize is not dvec3 field || pixels == IntPtr.Zero) continue;
            var offset = settings?.Offset ?? dvec3.Zero;
            var format = channels switch { 1 => PixelFormats.Gray8, 3 => PixelFormats.Bgr24, _ => PixelFormats.Bgra32 };
            var image = new Image
            {
                Source = BitmapSource.Create(width, height, 96, 96, format, null, pixels, width * height * channels, width * channels),
                Width = field.x / _pixelToUm,
                Height = field.y / _pixelToUm,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false,
            };
            var topLeft = WorldToCanvas(offset.x - field.x / 2, offset.y + field.y / 2);
            SetLeft(image, topLeft.X);
            SetTop(image, topLeft.Y);
            _backgroundMapElements.Add(image);
            if (crossHairs is dvec3 position)
            {
                var center = WorldToCanvas(position.x, position.y);
                var brush = new SolidColorBrush(Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));
                var halfLength = size / _pixelToUm;
                _backgroundMapElements.Add(new Line { X1 = center.X - halfLength, X2 = center.X + halfLength, Y1 = center.Y, Y2 = center.Y, Stroke = brush, StrokeThickness = thickness / _pixelToUm, IsHitTestVisible = false });
                _backgroundMapElements.Add(new Line { X1 = center.X, X2 = center.X, Y1 = center.Y - halfLength, Y2 = center.Y + halfLength, Stroke = brush, StrokeThickness = thickness / _pixelToUm, IsHitTestVisible = false });
            }
        }
        foreach (var element in _backgroundMapElements)
        {
            SetZIndex(element, -1);
            Children.Add(element);
        }
    }

    /// <summary>Shows the regions (drawn as the custom job elements' areas); null or false hides them.</summary>
    internal void ShowRegionsOfInterest((IEnumerable<CustomJobElementData>, bool)? regions)
    {
        foreach (var element in _regionOfInterestElements) Children.Remove(element);
        _regionOfInterestElements.Clear();
        if (regions is not (var areas, true)) return;
        foreach (var area in areas)
        {
            var polygon = CreateCustomUIJobElementPolygon(ActualWidth / Field.x, ActualHeight / Field.y, area);
            polygon.IsHitTestVisible = false;
            _regionOfInterestElements.Add(polygon);
            Children.Add(polygon);
        }
    }

    /// <summary>
    /// Puts a calibration's guide lines on the workspace (a vertical line at a world x, a
    /// horizontal one at a world y); after the user has moved one, moved gets every line's world
    /// position in the order given. No lines end the calibration's guide lines.
    /// </summary>
    internal void SetCalibrationGuideLines(IList<(bool IsHorizontal, double Position)> lines, Action<IList<double>> moved)
    {
        AddSetRemoveGuideLineShapes(true);
        _guideLines.Clear();
        foreach (var (isHorizontal, position) in lines)
            _guideLines.Add(new GuideLine { IsHorizontal = isHorizontal, Position = isHorizontal ? WorldToCanvas(0, position).Y : WorldToCanvas(position, 0).X });
        _guideLinesMoved = lines.Count == 0 ? null : () => moved(_guideLines.Select(x => x.IsHorizontal ? CanvasToWorld(new Point(0, x.Position)).y : CanvasToWorld(new Point(x.Position, 0)).x).ToList());
        AddSetRemoveGuideLineShapes(false);
    }

    /// <summary>
    /// The mouse on the empty canvas: a drag draws a rectangle (click and teach's tiles), a click
    /// picks a point (no second corner), both published as world points; a released guide line
    /// is put down.
    /// </summary>
    private void InitializeClickAndTeach()
    {
        MouseLeftButtonDown += (_, e) => _rectangleStart = ReferenceEquals(e.OriginalSource, this) ? e.GetPosition(this) : null;
        MouseLeftButtonUp += (_, e) =>
        {
            if (_movingGuideLine != null) OnLeftButtonUpGuideLine(this, e);
            if (_rectangleStart is not Point start) return;
            _rectangleStart = null;
            var end = e.GetPosition(this);
            MainWorkspaceViewModel?.EventAggregator.GetEvent<OBNELIN.Marker.GUI.Events.SelectionRectangleCreatedEvent>()
                .Publish((CanvasToWorld(start), (end - start).Length > _snapDistance ? CanvasToWorld(end) : null));
        };
    }
}
