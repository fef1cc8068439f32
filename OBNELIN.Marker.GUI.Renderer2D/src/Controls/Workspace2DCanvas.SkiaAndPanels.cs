/*
 * Draws the Skia layers of the 2D workspace (crosshair markers, clipped and scaled images, a
 * background grid and axis lines) and manages the selection adorner and the mapping from
 * processing holders to job element panels. The drawing methods place world micrometres by
 * dividing by _pixelToUm, offsetting from _origin and subtracting for Y so that Y points up, then
 * passing the result through ConvertToPixelCoordinates. ResizeAdorner_Redraw subscribes itself to
 * each new adorner's Redraw event, so the adorner can ask for its own rebuild. Panel removal and
 * lookup both search _jobElementMap by value.
 */
using GlmSharp;
using Prism.Services.Dialogs;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls
{
    internal partial class Workspace2DCanvas : BaseWorkspaceCanvas, IDisposable
    {
        /// <summary>
        /// Draws a cross centred on a world position; the arm length and line thickness are scaled
        /// by _zoom, e.g. sizeWorld 100, _pixelToUm 10, _zoom 2 gives 20 pixels each side of the
        /// centre.
        /// </summary>
        private void RenderSkia(SKCanvas canvas, dvec3 posWorld, double sizeWorld,
            double thicknessWorld, SKColor color)
        {
            var pixel = ConvertToPixelCoordinates(_origin.x + posWorld.x/_pixelToUm, _origin.y - posWorld.y / _pixelToUm);
            var position = new SKPoint((float)pixel.X, (float)pixel.Y);
            var size = (float)(sizeWorld / _pixelToUm * _zoom);
            var thickness = (float)(thicknessWorld / _pixelToUm * _zoom);
            // Clamps the width to one pixel so the cross stays visible when zoomed out, e.g.
            // thicknessWorld 5, _pixelToUm 10, _zoom 0.5 gives 0.25, which is raised to 1.
            thickness = thickness < 1f ? 1 : thickness;
            var paint = new SKPaint
            {
                Color = color,
                Style = SKPaintStyle.Fill,
                StrokeWidth = thickness
            };
            // Draw cross
            canvas.DrawLine(
                new SKPoint(position.X - size, position.Y),
                new SKPoint(position.X + size, position.Y),
                paint);
            canvas.DrawLine(
                new SKPoint(position.X, position.Y - size),
                new SKPoint(position.X, position.Y + size),
                paint);
        }
        /// <summary>
        /// Builds a bitmap covering only the part of the scaled source image that falls inside the
        /// canvas clip, using nearest-neighbour sampling from the raw pixel pointer through
        /// MapColor; the canvas is only read for its clip bounds and is not drawn on, and
        /// cropOffset tells the caller how far the cropped bitmap sits from the intended top-left.
        /// </summary>
        private SKBitmap RenderBitmap(SKCanvas canvas, IntPtr pixels, int width, int height, double scale, SKPoint offset, int channels, out SKPoint cropOffset)
        {
            int pointerSize = width * height;
            // Calculate the target dimensions
            int targetWidth = (int)(scale * width);
            int targetHeight = (int)(scale * height);

            // Define the intended output rect
            var targetRect = new SKRectI(
                (int)offset.X,
                (int)offset.Y,
                (int)offset.X + targetWidth,
                (int)offset.Y + targetHeight
            );

            // Intersect with the canvas’ current device-space clip bounds
            var clippedRect = SKRectI.Intersect(targetRect, canvas.DeviceClipBounds);

            // E.g. offset.X -30 with the clip starting at 0 gives cropOffset.X 30, so the caller
            // shifts the cropped bitmap right by the part that was cut off.
            cropOffset = new SKPoint((float)clippedRect.Left-targetRect.Left, (float)clippedRect.Top-targetRect.Top);
            // Create a smaller bitmap that only covers the visible region
            var bitmap = new SKBitmap(
                clippedRect.Width,
                clippedRect.Height,
                SKColorType.Bgra8888,
                SKAlphaType.Premul
            );

            // Now fill this clipped bitmap with your source pixels (bilinear or nearest-neighbor).
            // We'll do nearest-neighbor here for simplicity. 
            int total = clippedRect.Width * clippedRect.Height;
            var data = new SKColor[total];

            // Compute how much the source must be scaled in each axis.
            // e.g. "targetWidth / width" could differ from "scale" if you want non-uniform scale.
            double sx = (double)targetWidth / width;
            double sy = (double)targetHeight / height;

            // Also track how far we've clipped off on the left/top:
            double overflowLeft = Math.Max(0, -offset.X);
            double overflowTop = Math.Max(0, -offset.Y);

            // Walks the destination row by row; with a clipped width of 150, i = 151 gives dstX 1
            // and dstY 1.
            for (int i = 0; i < total; i++)
            {
                int dstX = i % clippedRect.Width;
                int dstY = i / clippedRect.Width;

                // map the position in the "target" space back to source
                int srcX = (int)Math.Round((overflowLeft + dstX) / sx);
                int srcY = (int)Math.Round((overflowTop + dstY) / sy);

                // compute the index in the source
                int idx = srcX + (width * srcY);

                // Copy from source, applying your existing color logic
                data[i] = MapColor(idx, pointerSize, channels, pixels);
            }

            bitmap.Pixels = data;
            return bitmap;
        }
        /// <summary>
        /// Draws grid lines across the whole control at a pitch chosen by RoundGridPitch from the
        /// smaller field side divided by Zoom; nothing is drawn when that pitch is 0 or the control
        /// has no size, which also keeps the scale divisions below meaningful.
        /// </summary>
        private void RenderSkiaField(SKCanvas canvas)
        {
            // Calculate the smallest overall dimension in micrometers.
            double minFieldDimension = Math.Min(Field.x, Field.y) / Zoom;
            int gridPitchRounded = RoundGridPitch(minFieldDimension);
            if (gridPitchRounded == 0)
                return;

            // Compute raw scaling factors: canvas pixels per micrometer.
            if (ActualHeight == 0 || ActualWidth == 0)
                return;
            // Canvas units per micrometre on each axis, used to turn the micrometre pitch into a
            // canvas step.
            double rawScaleX = ActualWidth / Field.x;
            double rawScaleY = ActualHeight / Field.y;

            // Adjust the FieldMin and FieldMax based on the ruler ranges.
            dvec2 xMinMaxFalse = HorizontalRulerRange * Field.x;
            // When a ruler bound scaled by Field.x is at or below -_delta, it is subtracted from
            // FieldMin.x or added to FieldMax.x; otherwise the field limits are used unchanged.
            dvec2 xMinMax = new dvec2((FieldMin.x - ((xMinMaxFalse.x <= -_delta) ? xMinMaxFalse.x : 0)), FieldMax.x + ((xMinMaxFalse.y <= -_delta) ? xMinMaxFalse.y : 0));
            dvec2 yMinMaxFalse = VerticalRulerRange * Field.y;
            dvec2 yMinMax = new dvec2(FieldMin.y - ((yMinMaxFalse.x <= -_delta) ? yMinMaxFalse.x : 0), FieldMax.y + ((yMinMaxFalse.y <= -_delta) ? yMinMaxFalse.y : 0));

            // Compute starting grid coordinates rounded down to the nearest multiple of the grid pitch.
            // GridPitch is in µm, and rawScaleX is canvas pixels per µm,
            // so scaled gridPitch is in canvas pixels.

            // Draw vertical grid lines (parallel to the scan field Y-axis).
            double startX = (int)xMinMax.x / gridPitchRounded * gridPitchRounded * rawScaleX;
            // The int cast and integer division truncate toward zero, so -250 with pitch 100 gives
            // -200 and 950 gives 900; lines are placed at multiples of the pitch.
            double endX = (int)xMinMax.y / gridPitchRounded * gridPitchRounded * rawScaleX;
            // The _delta slack keeps the last line at endX despite the floating-point accumulation
            // of the step.
            for (double gridX = startX; gridX < endX + _delta; gridX += gridPitchRounded * rawScaleX)
            {
                double canvasX = _origin.x + gridX;
                canvas.DrawLine(ConvertToPixelCoordinates(canvasX, 0), ConvertToPixelCoordinates(canvasX, ActualHeight), _gridPen);
            }
            // Draw horizontal grid lines (parallel to the scan field X-axis).
            double starty = (int)yMinMax.x / gridPitchRounded * gridPitchRounded * rawScaleY;
            // Same snapping as the vertical lines, applied to the Y range and the Y scale.
            double endy = (int)yMinMax.y / gridPitchRounded * gridPitchRounded * rawScaleY;
            for (double gridY = starty; gridY < endy + _delta ; gridY += gridPitchRounded * rawScaleY)
            {
                // Invert Y so that the scan field's Y-axis points upward.
                double canvasY = _origin.y - gridY;
                canvas.DrawLine(ConvertToPixelCoordinates(0, canvasY), ConvertToPixelCoordinates(ActualWidth, canvasY), _gridPen);
            }
        }
        /// <summary>
        /// Draws the horizontal and vertical axis lines from the stored endpoint fields as they
        /// stand; this method does not compute them, so they must be set before rendering.
        /// </summary>
        private void RenderSkiaOrdinates(SKCanvas canvas)
        {
            // Horizontal line
            canvas.DrawLine(
                ConvertToPixelCoordinates(_ordinateXLeft.X, _ordinateXLeft.Y),
                ConvertToPixelCoordinates(_ordinateXRight.X, _ordinateXRight.Y),
                _ordinatePaint
            );

            // Vertical line
            canvas.DrawLine(
                ConvertToPixelCoordinates(_ordinateYBottom.X, _ordinateYBottom.Y),
                ConvertToPixelCoordinates(_ordinateYTop.X, _ordinateYTop.Y),
                _ordinatePaint
            );
        }
        /// <summary>
        /// Shows the resizing adorner for the selected element. When the same element is already
        /// adorned and no rebuild is forced, it only re-adds the adorner if the layer lost it;
        /// otherwise it removes the old adorner, regroups, and builds a new one unless the panel is
        /// in edit mode.
        /// </summary>
        private void ResizeAdorner_Redraw(bool force = false)
        {
            Panel adornedElement = GetSelectedUiElement();
            if (_adorner is not null && _adorner.AdornedElement == adornedElement && !force
                && adornedElement is not JobElementGroupPanel)
            {
                // GetAdorners returns null when the element has no adorners in that layer.
                if (_aLayer?.GetAdorners(adornedElement) is null)
                {
                    _aLayer!.Add(_adorner);
                    _adornedElement = adornedElement;
                }
                return;
            }

            RemoveAdorner();

            GroupJobElements();
            // Read again because GroupJobElements can change which element counts as selected.
            adornedElement = GetSelectedUiElement();
            if (!Children.Contains(adornedElement))
                return;

            _aLayer = AdornerLayer.GetAdornerLayer(adornedElement);
            var adorners = _aLayer?.GetAdorners(adornedElement);
            // An element that already carries adorners is left alone, which avoids stacking
            // duplicates.
            if (!(adorners is null) && adorners.Any())
                return;

            // Do not show ResizingAdorner in edit mode
            if (adornedElement is not JobElementPanel jobElementPanel
                || !jobElementPanel.IsEditMode)
            {
                // Selection is a single JobElement
                bool isSingleJobElement = false;
                List<JobElementHolder> jobElementHolders;
                // A single selection passes that item's holder and marks the adorner as
                // single-element; otherwise the selected elements or their children are collected.
                if (MainWorkspaceViewModel.SelectedItems.Count == 1)
                {
                    jobElementHolders = [GetSelectedJobElementHolder(MainWorkspaceViewModel.SelectedItems[0])];
                    isSingleJobElement = true;
                }
                else
                {
                    jobElementHolders = GetSelectedJobElementsOrChildren(false, out var _);
                }

                _adorner = new ResizingAdorner(adornedElement, jobElementHolders, Zoom, _pixelToUm,
                    EnableManipulation, _origin, MainWorkspaceViewModel, isSingleJobElement, WorkspaceAdorner, this);
                // A transform centre stored for a multi-selection is applied once and then cleared
                // at the end of this method.
                if (_multiSelection.Item2.HasValue && MainWorkspaceViewModel.SelectedItems.Count > 1)
                    _adorner.UpdateTransformCenterWorld(_multiSelection.Item2.Value, false);

                // Sets cursor for the whole element, settings it earlier causes it not to work with multi-selection
                adornedElement.Cursor = EnableManipulation ? Cursors.SizeAll : Cursors.Arrow;
            }

            if (_adorner is null)
                return;

            _adorner.Redraw += ResizeAdorner_Redraw;
            _aLayer!.Add(_adorner);
            _adornedElement = adornedElement;

            // Raises the adorned element above the others so its handles are not hidden.
            SetZIndex(_adornedElement, _zSelected);

            if (adornedElement is JobElementPanel panel)
            {
                panel.IsSelected = true;

                // Dragging is enabled only for a mapped panel whose holder is not locked, as
                // reported by the second item of GetVisibleLocked.
                if (_jobElementMap.TryGetValue(panel, out var processingHolder) && !GetVisibleLocked(processingHolder.JobElementHolder).Item2)
                    EnableDrag(panel);
            }

            _multiSelection = (0, null);
        }
        /// <summary>
        /// Removes the panel whose holder and iteration tag match, dropping its entry from the
        /// per-thread dictionary on the calling thread and doing the map, dispose and child removal
        /// on the UI dispatcher.
        /// </summary>
        private void RemoveJobElementPanel(ProcessingHolder processingHolder)
        {
            var panel = _jobElementMap.FirstOrDefault(x => x.Value.JobElementHolder == processingHolder.JobElementHolder
                                                    && x.Value.IterationTag == processingHolder.IterationTag).Key;
            // FirstOrDefault over the key/value pairs yields a default pair whose Key is null when
            // nothing matches.
            if (panel is null)
                return;

            if (ProcessingThreadJobElementDictionaries.TryGetValue(processingHolder.ThreadId, out var threadJobElements))
                threadJobElements.Remove(processingHolder.Id);

            // Invoke blocks until the UI thread has finished, so the panel is gone from Children
            // when this method returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _jobElementMap.TryRemove(panel, out _);
                panel.Dispose();
                Children.Remove(panel);
            });
        }

        /// <summary>
        /// Acts on the index chosen in the dialog; only index 0, which centres the job element, is
        /// handled and other indexes do nothing.
        /// </summary>
        public void HandleSelectableJobElementDialog(IDialogResult result)
        {
            result.Parameters.TryGetValue<int>("SelectedActionIndex", out var selectedIndex);
            switch (selectedIndex)
            {
                case 0:
                    MainWorkspaceViewModel.CenterJobElement();
                    break;
            }
        }

        /// <summary>
        /// Finds the panel mapped to this exact holder and, failing that, one with the same
        /// JobElementHolder whose dash-separated tag matches with wildcards; returns null when
        /// neither matches.
        /// </summary>
        public JobElementPanel GetPanelFromProcessingHolder(ProcessingHolder processingHolder)
        {
            var panel = _jobElementMap.FirstOrDefault(x => x.Value == processingHolder).Key;
            if (panel is null)
            {
                // Try with iteration tag * 
                panel = _jobElementMap.FirstOrDefault(x =>
                {
                    if (x.Value.JobElementHolder != processingHolder.JobElementHolder)
                        return false;
                    
                    var hx = x.Value.Tag.Split('-');
                    var hp = processingHolder.Tag.Split('-');
                    if (hx.Length != hp.Length)
                        return false;
                    
                    for (int i = 0; i < hx.Length; i++)
                    {
                        // A starred panel segment matches any holder segment; the holder segment
                        // just gains a star, e.g. panel "3-1*" against holder "3-2" makes hp ["3",
                        // "2*"] and matches.
                        if (hx[i].EndsWith("*"))
                        {
                            if (!hp[i].EndsWith("*"))
                            {
                                hp[i] = $"{hp[i]}*";
                            }
                        }
                        else if (hx[i] != hp[i])
                        {
                            return false;
                        }
                    }

                    // On a match the holder's own Tag is rewritten in place, e.g. "3-2" becomes
                    // "3-2*", so the caller sees the starred tag.
                    processingHolder.Tag = string.Join("-", hp);
                    return true;
                }).Key;
            }

            return panel;
        }
    }
}
