/*
 * Wraps one element in a Grid scaled by a layout transform inside a scroll viewer, adding wheel
 * zoom, middle-button drag panning and helpers that scroll to, centre on or test content points.
 * Zoom methods change the scale and only record what should happen to the offsets (a cursor
 * anchor, a centre to keep, a top-left target or a full centring). The ScrollChanged handler
 * carries that out once layout has produced the new extent. Two one-shot timers report, on the UI
 * dispatcher, when panning has stopped and delayed offsets after a cursor-anchored zoom. Several
 * helpers cast the grid's first child to Workspace2DCanvas, so the wrapped element must be of that
 * type for them to work.
 */
using GlmSharp;
using OBNELIN.Marker.GUI.Events;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls
{
    public class ZoomViewer : ScrollViewer, IDisposable
    {
        /// <summary>
        /// Set as the grid's LayoutTransform, so a scale change alters the extent the viewer
        /// measures and leads to a ScrollChanged with extent changes; every method here keeps
        /// ScaleX equal to ScaleY.
        /// </summary>
        private readonly ScaleTransform _scaleTransform = new ScaleTransform(1, 1);
        /// <summary>
        /// Scale before the latest ZoomIn or ZoomOut; ZoomFixedCenter divides the current scale by
        /// it to get the zoom ratio.
        /// </summary>
        private dvec2 _lastScale;

        /// <summary>
        /// Pending state read by the handlers: the drag point in viewer coordinates while the
        /// middle button is held, the content-space viewport centre and mouse position taken before
        /// a zoom, and the content point ZoomToRect wants at the top left.
        /// </summary>
        private Point? _lastDragPoint, _lastCenterPositionOnTarget, _lastMousePositionOnTarget, _topLeft;
        /// <summary>
        /// Starts true so the first ScrollChanged after layout centres the content.
        /// </summary>
        private bool _doCenter = true;
        private bool _keepCenter;
        /// <summary>
        /// Each zoom step multiplies or divides the scale by this, so two steps in from 1 give
        /// 1.44.
        /// </summary>
        private const double _zoomDelta = 1.2;
        private const double _zoomMargin = 20;
        private const double _delta = 0.000001;

        private bool _isPanning;
        private System.Timers.Timer _panningTimer;
        private System.Timers.Timer _offsetEventTimer;

        /// <summary>
        /// ZoomChanged carries the new scale and OffsetChanged the horizontal and vertical scroll
        /// offsets.
        /// </summary>
        public event Action<double> ZoomChanged;
        public event Action<System.Windows.Point> OffsetChanged;
        public event Action<bool> PanningStateChanged;

        public bool MaskAlt { get; set; }

        public ZoomViewer(UIElement uiElement)
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            // The OnPreviewMouseWheel override runs before this instance handler and marks Shift
            // or Ctrl wheel events handled, so only unmodified wheel input reaches the zoom
            // handler.
            PreviewMouseWheel += ZoomViewer_PreviewMouseWheel;
            MouseMove += ZoomViewer_MouseMove;
            ScrollChanged += ZoomViewer_ScrollChanged;
            PreviewMouseUp += ZoomViewer_PreviewMouseUp;
            PreviewMouseDown += ZoomViewer_PreviewMouseDown;
            KeyDown += OnKeyDown;

            // A LayoutTransform rather than a render transform makes the scaled size take part in
            // layout, so the scroll range grows and shrinks with the zoom.
            Grid gridMain = new Grid { RenderTransformOrigin = new Point(0.5, 0.5), LayoutTransform = _scaleTransform };
            gridMain.Children.Add(uiElement);
            Content = gridMain;
            SnapsToDevicePixels = true;

            // Restarted on each scroll change, it fires on a pool thread 300 ms after the last
            // one, so the event goes through the Dispatcher to reach listeners on the UI thread.
            _panningTimer = new System.Timers.Timer
            {
                Interval = 300,
                AutoReset = false
            };
            _panningTimer.Elapsed += (_, _) =>
            {
                Dispatcher?.BeginInvoke(new Action(delegate
                {
                    PanningStateChanged?.Invoke(false);
                }));
                _isPanning = false;
            };

            // Reports offsets 100 ms after a cursor-anchored zoom correction, through the
            // Dispatcher like the panning timer.
            _offsetEventTimer = new System.Timers.Timer
            {
                Interval = 100,
                AutoReset = false
            };
            _offsetEventTimer.Elapsed += (_, _) =>
            {
                Dispatcher?.BeginInvoke(new Action(delegate
                {
                    OffsetChanged?.Invoke(new System.Windows.Point(HorizontalOffset, VerticalOffset));
                }));
            };

            ToolTipService.SetInitialShowDelay(this, 0);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // WPF reports Alt as Key.System with the real key in SystemKey; when MaskAlt is set
            // these presses are marked handled so later handlers do not act on them.
            if (MaskAlt && (e.Key == Key.System && (e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt)))
                e.Handled = true;
        }
        
        /// <summary>The size of the visible part of the content.</summary>
        public System.Windows.Point ScrollableArea => new System.Windows.Point(ViewportWidth, ViewportHeight);

        /// <summary>
        /// Centring happens later in ScrollChanged. Moving the offset to 0, or to 2 when it is
        /// already near 0, requests a scroll change so that handler runs DoCenter.
        /// </summary>
        public void Center()
        {
            _doCenter = true;
            ScrollToHorizontalOffset(HorizontalOffset > 2 ? 0 : 2);
        }

        /// <summary>
        /// Puts the middle of the extent in the middle of the viewport, using 2400 when an extent
        /// is still zero; an extent of 1000 with a viewport of 400 gives offset 300.
        /// </summary>
        private void DoCenter()
        {
            double remX = Math.Abs(ExtentWidth) > _delta ? ExtentWidth : 2400;
            double remY = Math.Abs(ExtentHeight) > _delta ? ExtentHeight : 2400;
            double midX = (remX - ViewportWidth) / 2;
            double midY = (remY - ViewportHeight) / 2;
            ScrollToHorizontalOffset(midX);
            ScrollToVerticalOffset(midY);
        }

        /// <summary>
        /// A middle click starts drag panning, and a double click first fits the workspace.
        /// Dragging starts only inside the viewport, not over the scroll bars, and capture keeps
        /// MouseMove coming when the pointer leaves.
        /// </summary>
        private void ZoomViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                if (e.ClickCount == 2) ZoomToWorkspace();
                ScrollViewer scrollViewer = (ScrollViewer)sender;
                Point p = e.GetPosition(scrollViewer);
                if (p.X <= scrollViewer.ViewportWidth && p.Y < scrollViewer.ViewportHeight)
                {
                    scrollViewer.Cursor = Cursors.SizeAll;
                    _lastDragPoint = p;
                    Mouse.Capture(scrollViewer);
                }
            }
        }

        private void ZoomViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                ScrollViewer scrollViewer = (ScrollViewer)sender;
                scrollViewer.Cursor = Cursors.Arrow;
                scrollViewer.ReleaseMouseCapture();
                _lastDragPoint = null;
            }
        }

        /// <summary>
        /// Applies the intent recorded by the zoom methods. The order is: centre request, then
        /// _topLeft, then _keepCenter, then anchoring to the cursor or centre when the extent
        /// changed.
        /// </summary>
        private void ZoomViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Any scroll change, zoom-driven ones included, counts as panning until 300 ms pass
            // without one.
            if (!_isPanning)
            {
                _isPanning = true;
                PanningStateChanged?.Invoke(true);
            }
            _panningTimer.Stop();
            _panningTimer.Start();

            bool doInvoke = true;
            var view = (Grid)Content;
            if (_doCenter)
            {
                DoCenter();
                _doCenter = false;
                _keepCenter = false;
                _topLeft = null;
            }
            if (_topLeft.HasValue)
            {
                ScrollTo(_topLeft.Value);
                _topLeft = null;
                _keepCenter = false;
            }
            else if (_keepCenter)
            {
                ZoomFixedCenter();
                _keepCenter = false;
            }
            else if (e != null && (Math.Abs(e.ExtentHeightChange) > _delta || Math.Abs(e.ExtentWidthChange) > _delta))
            {
                Point? preTarget = null, postTarget = null;
                // The mouse anchor wins; the viewport-centre anchor is used only when no mouse
                // anchor is pending.
                if (_lastMousePositionOnTarget is null)
                {
                    if (_lastCenterPositionOnTarget.HasValue)
                    {
                        var centerOfViewport = new Point(ViewportWidth / 2, ViewportHeight / 2);
                        Point centerOfTargetNow = TranslatePoint(centerOfViewport, view);
                        preTarget = _lastCenterPositionOnTarget;
                        postTarget = centerOfTargetNow;
                        _lastCenterPositionOnTarget = null;
                    }
                }
                else
                {
                    preTarget = _lastMousePositionOnTarget;
                    postTarget = Mouse.GetPosition(view);
                    _lastMousePositionOnTarget = null;
                    _lastCenterPositionOnTarget = null;
                }

                if (preTarget.HasValue)
                {
                    doInvoke = false;
                    _offsetEventTimer.Start();

                    // Anchor points are in unscaled grid units, and extent divided by grid size
                    // turns them into scrolled pixels. For example, if a point moved from 500 to
                    // 420 at factor 1.44, the offset grows by 80 × 1.44 = 115.2 so the point stays
                    // under the cursor.
                    double multiplicatorX = e.ExtentWidth / view.ActualWidth;
                    double multiplicatorY = e.ExtentHeight / view.ActualHeight;

                    double newOffsetX = HorizontalOffset - (postTarget.Value.X - preTarget.Value.X) * multiplicatorX;
                    double newOffsetY = VerticalOffset - (postTarget.Value.Y - preTarget.Value.Y) * multiplicatorY;

                    // A zero-sized grid can yield NaN. In that case no offset is set, and the
                    // timer that has already started reports the offsets later.
                    if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                        return;

                    ScrollToHorizontalOffset(newOffsetX);
                    ScrollToVerticalOffset(newOffsetY);
                }
            }
            // With no anchor correction, offsets are reported at once and any pending delayed
            // report is cancelled.
            if (doInvoke)
            {
                _offsetEventTimer.Stop();
                OffsetChanged?.Invoke(new System.Windows.Point(HorizontalOffset, VerticalOffset));
            }
        }

        /// <summary>
        /// Shift scrolls sideways and Ctrl scrolls vertically by the wheel delta in pixels, and
        /// pressing both scrolls both ways; a positive delta moves right and up.
        /// </summary>
        protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
        {
            bool isShiftPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool isControlPressed = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (isShiftPressed || isControlPressed)
            {
                var x = isShiftPressed ? e.Delta : 0;
                var y = isControlPressed ? e.Delta : 0;

                ScrollToHorizontalOffset(HorizontalOffset + x);
                ScrollToVerticalOffset(VerticalOffset - y);

                e.Handled = true;
            }

            base.OnPreviewMouseWheel(e);
        }
        
        /// <summary>
        /// Turns a content point into offsets: the workspace's left and top margins scaled into
        /// extent units, plus the point times the scale, so the point lands at the viewport's top
        /// left.
        /// </summary>
        private void ScrollTo(Point point)
        {
            var view = (Grid)Content;
            var workspace2D = (Workspace2DCanvas)view.Children[0];
            double lMargin = ExtentWidth / workspace2D.DesiredSize.Width * workspace2D.Margin.Left;
            double tMargin = ExtentHeight / workspace2D.DesiredSize.Height * workspace2D.Margin.Top;
            ScrollToHorizontalOffset(lMargin + point.X * _scaleTransform.ScaleX);
            ScrollToVerticalOffset(tMargin + point.Y * _scaleTransform.ScaleY);
        }

        /// <summary>
        /// Like ScrollTo but subtracts half the viewport so the point lands in the centre;
        /// ignoreZoom treats the point as already scaled.
        /// </summary>
        internal void CenterToPoint(Point point, bool ignoreZoom = false)
        {
            var view = (Grid)Content;
            var workspace2D = (Workspace2DCanvas)view.Children[0];
            double lMargin = ExtentWidth / workspace2D.DesiredSize.Width * workspace2D.Margin.Left - ViewportWidth / 2;
            double tMargin = ExtentHeight / workspace2D.DesiredSize.Height * workspace2D.Margin.Top - ViewportHeight / 2;
            ScrollToHorizontalOffset(lMargin + point.X * (ignoreZoom ? 1 : _scaleTransform.ScaleX));
            ScrollToVerticalOffset(tMargin + point.Y * (ignoreZoom ? 1 : _scaleTransform.ScaleY));
        }

        /// <summary>
        /// Maps the point as ScrollTo does and tests it against the visible area shrunk by margin
        /// on each side, shifted by VisualOffset. The comparisons are strict, so a point on an edge
        /// counts as outside.
        /// </summary>
        internal bool IsPointInViewPort(Point point, double margin)
        {
            var view = (Grid)Content;
            var workspace2D = (Workspace2DCanvas)view.Children[0];
            double lMargin = ExtentWidth / workspace2D.DesiredSize.Width * workspace2D.Margin.Left;
            double tMargin = ExtentHeight / workspace2D.DesiredSize.Height * workspace2D.Margin.Top;
            double minX = HorizontalOffset + VisualOffset.X + margin;
            double maxX = HorizontalOffset - VisualOffset.X + ViewportWidth - margin;
            double minY = VerticalOffset + VisualOffset.Y + margin;
            double maxY = VerticalOffset - VisualOffset.Y + ViewportHeight - margin;

            double pointX = point.X * _scaleTransform.ScaleX + lMargin;
            double pointY = point.Y * _scaleTransform.ScaleY + tMargin;

            return pointX > minX && pointX < maxX && pointY > minY && pointY < maxY;
        }

        /// <summary>
        /// Keeps the content under the viewport centre fixed. With offset 100, viewport 400 and
        /// ratio 1.2, the new offset is (100 + 200) × 1.2 − 200 = 160.
        /// </summary>
        private void ZoomFixedCenter()
        {
            dvec2 size = new dvec2(Math.Floor(ViewportWidth), Math.Floor(ViewportHeight));
            dvec2 zoom = new dvec2(_scaleTransform.ScaleX, _scaleTransform.ScaleY) / _lastScale;
            dvec2 pointOld = new dvec2(HorizontalOffset, VerticalOffset);
            dvec2 pointNew = (pointOld + size / 2.0) * zoom - size / 2.0;
            ScrollToHorizontalOffset(pointNew.x);
            ScrollToVerticalOffset(pointNew.y);
        }

        /// <summary>
        /// Offsets drop by the pointer's movement, so the content follows the drag; the stored
        /// point is updated on each move so every delta is incremental.
        /// </summary>
        private void ZoomViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (_lastDragPoint.HasValue)
            {
                var scrollViewer = (ScrollViewer)sender;
                Point posNow = e.GetPosition(scrollViewer);

                double dX = posNow.X - _lastDragPoint.Value.X;
                double dY = posNow.Y - _lastDragPoint.Value.Y;

                _lastDragPoint = posNow;

                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - dX);
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - dY);
            }
        }

        /// <summary>
        /// Wheel up zooms in and any other delta zooms out, both anchored at the cursor; the event
        /// is marked handled so the base viewer does not scroll.
        /// </summary>
        private void ZoomViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
                ZoomIn(true);
            else
                ZoomOut(true);
            e.Handled = true;
        }

        /// <summary>
        /// Does nothing above scale 1800. The previous scale is taken from ScaleY for both
        /// components, which works because the axes are always equal.
        /// </summary>
        internal void ZoomIn(bool toCursor = false)
        {
            if (_scaleTransform.ScaleY > 1800) return;
            _lastScale = new dvec2(_scaleTransform.ScaleY, _scaleTransform.ScaleY);
            _scaleTransform.ScaleX *= _zoomDelta;
            _scaleTransform.ScaleY *= _zoomDelta;
            DoZoomInOut(toCursor);
        }

        /// <summary>
        /// The lower limit is 0.1 times the workspace's short side divided by its long side;
        /// 1000×500 gives 0.05. The check comes before dividing, so the scale can end just below
        /// that limit.
        /// </summary>
        internal void ZoomOut(bool toCursor = false)
        {
            var view = (Grid)Content;
            var workspace2D = (Workspace2DCanvas)view.Children[0];
            double minScale = 0.1 * Math.Min(workspace2D.Width, workspace2D.Height) / Math.Max(workspace2D.Width, workspace2D.Height);
            if (_scaleTransform.ScaleY < minScale) return; // limit zoom if we are too far out
            _lastScale = new dvec2(_scaleTransform.ScaleY, _scaleTransform.ScaleY);
            _scaleTransform.ScaleX /= _zoomDelta;
            _scaleTransform.ScaleY /= _zoomDelta;
            DoZoomInOut(toCursor);
        }

        /// <summary>
        /// When toCursor is set, it records the mouse and viewport-centre positions in grid units
        /// before layout applies the new scale. Otherwise it asks ScrollChanged to keep the centre.
        /// </summary>
        private void DoZoomInOut(bool toCursor)
        {
            var view = (Grid)Content;
            var workspace2D = (Workspace2DCanvas)view.Children[0];
            if (toCursor)
            {
                _lastMousePositionOnTarget = Mouse.GetPosition(view);

                var centerOfViewport = new Point(ViewportWidth / 2, ViewportHeight / 2);
                _lastCenterPositionOnTarget = TranslatePoint(centerOfViewport, view);
            }
            else
            {
                _lastMousePositionOnTarget = null;
                _lastCenterPositionOnTarget = null;
                _keepCenter = true;
            }

            // ZoomChanged is not raised when the smaller field range divided by the scale exceeds
            // int.MaxValue.
            var range = workspace2D.FieldMax - workspace2D.FieldMin;
            var min = Math.Min(range.x, range.y) / _scaleTransform.ScaleX;
            if (min > int.MaxValue) return;

            ZoomChanged?.Invoke(_scaleTransform.ScaleX);
        }

        /// <summary>
        /// Fits the whole workspace with a 20-unit margin. A viewport of 800×600 and a workspace of
        /// 1000×1000 give min(0.784, 0.588) = 0.588; Center then requests centring, which overrides
        /// the kept centre.
        /// </summary>
        internal void ZoomToWorkspace()
        {
            var view = (Grid)Content;
            var workspace2D = (Workspace2DCanvas)view.Children[0];
            double scaleX = ViewportWidth / (workspace2D.Width + _zoomMargin);
            double scaleY = ViewportHeight / (workspace2D.Height + _zoomMargin);
            _scaleTransform.ScaleX = _scaleTransform.ScaleY = Math.Min(scaleX, scaleY);
            DoZoomInOut(false);
            Center();
            InvalidateVisual();
        }
        
        /// <summary>
        /// Scales so the rectangle plus margin fits the viewport, then sets _topLeft so the
        /// rectangle ends up centred. For a 100×50 rectangle at (10,10) in a 400×400 viewport, the
        /// scale is 3.33, 120×120 content is visible, and the top left is (0,−25).
        /// </summary>
        internal void ZoomToRect(Point start, Point end)
        {
            double width = Math.Abs(start.X - end.X);
            double height = Math.Abs(start.Y - end.Y);
            double scaleX = ViewportWidth / (width + _zoomMargin);
            double scaleY = ViewportHeight / (height + _zoomMargin);
            double scaleXY = Math.Min(scaleX, scaleY);

            double _w = ViewportWidth / scaleXY;
            double _h = ViewportHeight / scaleXY;
            double _minX = Math.Min(start.X, end.X);
            double _minY = Math.Min(start.Y, end.Y);
            _topLeft = new Point(_minX + (width - _w) / 2, _minY + (height - _h) / 2);

            // With an unchanged scale the extent stays the same and no ScrollChanged may follow,
            // so the handler is called directly to apply _topLeft.
            bool hasChanged = Math.Abs(_scaleTransform.ScaleX - scaleXY) > 0.0000005;

            _scaleTransform.ScaleX = _scaleTransform.ScaleY = scaleXY;
            DoZoomInOut(false);
            if (!hasChanged)
                ZoomViewer_ScrollChanged(null, null);

            InvalidateVisual();
        }

        /// <summary>
        /// Changes the scale without recording any anchor or previous scale, so ScrollChanged only
        /// reports the offsets that layout produces.
        /// </summary>
        internal void SetScale(double scale)
        {
            _scaleTransform.ScaleX = _scaleTransform.ScaleY = scale;
            ZoomChanged?.Invoke(scale);
        }
        
        /// <summary>
        /// Clears listeners and content, detaches handlers and disposes both timers; the timers are
        /// set to null afterwards.
        /// </summary>
        public void Dispose()
        {
            ZoomChanged = null;
            OffsetChanged = null;
            PanningStateChanged = null;
            ((Grid)Content).Children.Clear();
            Content = null;
            PreviewMouseWheel -= ZoomViewer_PreviewMouseWheel;
            MouseMove -= ZoomViewer_MouseMove;
            ScrollChanged -= ZoomViewer_ScrollChanged;
            PreviewMouseUp -= ZoomViewer_PreviewMouseUp;
            PreviewMouseDown -= ZoomViewer_PreviewMouseDown;
            KeyDown -= OnKeyDown;
            _panningTimer.Dispose();
            _panningTimer = null;
            _offsetEventTimer.Dispose();
            _offsetEventTimer = null;
        }
    }
}
