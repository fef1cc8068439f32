/*
 * Draws a workspace's job elements as panels on a 2D WPF canvas and switches one element holder in
 * and out of layer editing. SelectJobElementHolder sets the view model's selection, the panel
 * cursors and context menus, the finish-edit control and the EditLayer, then asks Render for a
 * pass that keeps existing panels. Render filters the workspace's job elements and, for each one
 * in turn, builds or reuses a JobElementPanel inside an awaited task that holds _paintLock. It
 * records the panel in _jobElementMap, _renderedJobElements and _renderedUiElements and draws any
 * tile boundary not drawn yet. After the loop it waits on jobElementSemaphore, updates
 * jobElementHolderIndex on the UI context, may sort, and updates the omitted execution IDs.
 */
using GlmSharp;
using MahApps.Metro.IconPacks;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Cursors = System.Windows.Input.Cursors;
using Rectangle = System.Windows.Shapes.Rectangle;
using PanningMode = System.Windows.Controls.PanningMode;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;
internal partial class Workspace2DCanvas : BaseWorkspaceCanvas, IDisposable
{
    /// <summary>
    /// A null holder leaves edit mode and a non-null holder enters it for that holder;
    /// refreshCommands decides whether the view model's selection is replaced, its refresh command
    /// runs and a render follows.
    /// </summary>
    private async void SelectJobElementHolder(JobElementHolder? jobElementHolder, bool refreshCommands)
    {
        Visibility visibility;
        bool enable;
        if (jobElementHolder is null)
        {
            // Leaving edit mode swaps the first selected item, when there is one, for a
            // SelectedJobElementHolder of the holder GetSelectedJobElementHolder returns, so a
            // layer selection made while editing becomes a selection of the whole element.
            var item = MainWorkspaceViewModel?.SelectedItems.FirstOrDefault();
            if (refreshCommands && item != null)
            {
                var selectedJobElementHolder = GetSelectedJobElementHolder(item)!;
                MainWorkspaceViewModel!.SelectedItems.Clear();
                MainWorkspaceViewModel.SelectedItems.Add(new SelectedJobElementHolder
                {
                    JobElementHolder = selectedJobElementHolder,
                    VectorGraphicElement = selectedJobElementHolder
                });
            }

            // The Hand cursor appears only when manipulation is enabled; the loop below gives this
            // cursor to every mapped panel, and Render gives it to each panel that is not
            // sub-disabled.
            _jobElementCursor = EnableManipulation ? Cursors.Hand : Cursors.Arrow;
            // Outside edit mode the finish-edit control is hidden and panel context menus are
            // enabled again.
            visibility = Visibility.Collapsed;
            enable = true;
        }
        else
        {
            if (refreshCommands)
            {
                // Entering edit mode selects the first layer of the element's vector graphic
                // engine; the cast throws InvalidCastException for a JobElement that is not a
                // BaseMarkableVectorGraphic.
                MainWorkspaceViewModel!.SelectedItems.Clear();
                MainWorkspaceViewModel.SelectedItems.Add(new SelectedLayer
                {
                    JobElementHolder = jobElementHolder,
                    VectorGraphicElement = ((BaseMarkableVectorGraphic)jobElementHolder.JobElement).VectorGraphicEngine.Layers.FirstOrDefault()!
                });
            }

            // In edit mode every panel shows the Arrow cursor, its context menu is disabled and
            // the finish-edit control is shown.
            _jobElementCursor = Cursors.Arrow;
            visibility = Visibility.Visible;
            enable = false;
        }

        // Only panels already in _jobElementMap are changed here; panels built later take
        // _jobElementCursor when Render creates or reuses them.
        foreach (var panel in _jobElementMap.Keys)
        {
            panel.Cursor = _jobElementCursor;
            ContextMenuService.SetIsEnabled(panel, enable);
        }

        _finishEdit.Visibility = visibility;
        // Render compares each holder with _editJobElementHolder to decide edit mode, and with
        // HideNonEditJobElements to hide other elements.
        _editJobElementHolder = jobElementHolder;
        EditLayer.JobElementHolder = jobElementHolder;
        // Without refreshCommands only the fields above change and no render runs, so the canvas
        // keeps its current panels until the next render.
        if (!refreshCommands) return;
        MainWorkspaceViewModel?.RefreshSelectedJobElementsCommand?.Execute(EventArgs.Empty);
        // skipClean keeps the existing panels and tiles, so unchanged panels can be reused from
        // _jobElementMap; only the rendered list is cleared.
        await Render(refreshIndex: false, jobElementHolders: null, skipClean: true, suppressUi: false);
    }

    /// <summary>
    /// refreshIndex restarts panel numbering at 0, jobElementHolders limits the pass to those
    /// holders instead of all workspace elements, and skipClean keeps existing panels and tile
    /// bounds.
    /// </summary>
    private async System.Threading.Tasks.Task Render(
    bool refreshIndex = false,
    IEnumerable<JobElementHolder>? jobElementHolders = null,
    bool skipClean = false,
    bool suppressUi = false)
    {
        // Render is not re-entrant: a call made while another render holds the lock, even from
        // the same thread, returns at once without rendering, so a change requested during a
        // render is dropped rather than queued. The lock is released only in the finally block at
        // the end, on whichever thread the render resumed.
        if (!_renderTasksLock.Wait(0))
            return;

        // Any exception below is written to debug output and reported as one critical workspace
        // message; the finally block frees the render lock either way.
        try
        {
            System.Diagnostics.Debug.WriteLineIf(false, $"Entered performing render, ID = {Environment.CurrentManagedThreadId}");
            // A pass that ended with the sort leaves no semaphore; each pass counts its elements on a
            // new one.
            jobElementSemaphore ??= new SemaphoreSlim(0);
            // Each pass starts with no element in process, so a later pass draws them again.
            lock (_paintLock)
                ProcessingJobElements.Clear();
            // Get all markable job elements
            var jobElements = jobElementHolders is null ? GetOnWorkspaceJobElements().Where(x => !ProcessingJobElements.Contains(x.jobElement.JobElementID)) : jobElementHolders.Select(x => (jobElementHolder: x, jobElement: x.JobElement));
            // Drops a markable vector graphic whose iteration is past its profile: with
            // MarkableExecutionIdUpdated set, one whose delegate result for its ExecutionID
            // exceeds IterationLevel (level 2, result 3 is dropped; result 2 is kept); without it,
            // any with IterationLevel above 0. Other element types pass.
            jobElements = jobElements.Where(x => !(x.jobElement is BaseMarkableVectorGraphic { ExecutionID: var id } markable && (MarkableExecutionIdUpdated is not null ? MarkableExecutionIdUpdated(id) > markable.MarkerProfile.IterationLevel : markable.MarkerProfile.IterationLevel > 0)));
            // Keeps holders with no tile item or whose tile item is at iteration 0.
            jobElements = jobElements.Where(x => (x.jobElementHolder.TileItem is null || x.jobElementHolder.TileItem.Iteration == 0));
            // OrderBy on a bool puts false first and is stable, so bitmap graphics come after all
            // other elements and each group keeps its earlier order.
            jobElements = jobElements.OrderBy(x => x.jobElement is BaseMarkableBitmapGraphic);
            var tasks = new List<System.Threading.Tasks.Task>();

            // Clean children and tiles
            if (refreshIndex)
            {
                // _executionIndex numbers panels in the order this pass handles them and only
                // starts over when refreshIndex is set.
                _executionIndex = 0;
            }

            // Both branches clear _renderedJobElements; only a full clean also removes the panels
            // and forgets the tiles, so every tile bound is drawn again.
            if (skipClean)
            {
                lock (_renderedJobElementsLock)
                    _renderedJobElements.Clear();
            }
            else
            {
                lock (_renderedJobElementsLock)
                    _renderedJobElements.Clear();

                RemoveJobElements();

                lock (_tilesLock)
                    _tiles.Clear();
            }

            // Build children for each IMarkableJobElement
            SynchronizationContext? synchronizationContext = useCurrentSynchronizationContext ? SynchronizationContext.Current : null;
            // With no view model, blank marks are treated as spaces.
            var blankAsSpace = MainWorkspaceViewModel?.GuiConfigurationUser.BlankMarksAsSpaces ?? true;

            // Its ExecutionId and ProccessedExecutionId sets are read after the loop to update the
            // omitted execution IDs.
            var virtualMarkableConfiguration = new MarkableConfiguration
            {
                Boundaries = this.Boundaries,
                Gap = this._gap,
            };

            virtualMarkableConfiguration.BlankMarkAsSpace = blankAsSpace;

            int printc = 0;
            foreach (var e in jobElements)
            {
                var threadId = Environment.CurrentManagedThreadId;
                System.Diagnostics.Debug.WriteLineIf(false, $"Starting single job element render, ID = {threadId}");
                var jobElement = e.jobElement;
                // The ProcessingHolder carries the process configuration, editability and tile
                // item the element is drawn with.
                var processingHolder = new ProcessingHolder(e.jobElementHolder, jobElement.JobElementID);
                var referenceMarkableJobElement = GetReferenceJobElement(jobElement);

                // A skipped element is not added to ProcessingJobElements, gets no panel and
                // releases nothing on the semaphore, since continue jumps past the release at the
                // end of the loop.
                if (!PerformRenderCondition(jobElement, referenceMarkableJobElement))
                {
                    System.Diagnostics.Debug.WriteLineIf(false, $"Skipping single job element, ID = {threadId}");
                    continue;
                }


                var jobElementHolder = e.jobElementHolder;

                // The configuration, transformation, scan controllers and canvas offsets the
                // element is drawn with, worked out as OnProcessingStageFinished does.
                var markableConfiguration = processingHolder.MarkableProcessConfiguration;
                // An editable element is drawn at full opacity, with the normal z-index, a context
                // menu and dragging; the others are drawn as clones.
                var isMainJobElement = processingHolder.IsEditable;
                // The element's own allowed scan controllers are used, or every controller of the
                // job definition when it names none; they feed the tracking error in the render
                // settings.
                var scanControllers = new HashSet<BaseScanController>(referenceMarkableJobElement.AllowedScanControllers);
                if (scanControllers.Count == 0)
                    scanControllers.UnionWith(MainWorkspaceViewModel.JobDefinition.GetScanControllers());
                var vcTrafo = jobElementHolder.CalculateResultingModelMatrix();
                // Per-axis scale is the length of each of the first three matrix columns; a first
                // column of (2, 0, 0, 0) gives x = 2. It sizes the bitmap bounding box below.
                var scaleTrafo = new dvec3(vcTrafo.Column0.Length, vcTrafo.Column1.Length, vcTrafo.Column2.Length);
                // Pixels per field unit: when width and height both exceed _delta in magnitude,
                // each axis is its canvas size over the unified field size, so 1000 x 500 over a
                // 100 x 50 field gives (10, 10); otherwise both axes use 800 over the field
                // height.
                var scaleField = (Math.Abs(_width) > _delta && Math.Abs(_height) > _delta)
                    ? new dvec2(_width, _height) / _unifiedFieldSize.xy
                    : new dvec2(800d / _unifiedFieldSize.y);
                var offsetCanvasCenter = _origin;
                // The matrix translation is projected, scaled to pixels and has y negated because
                // WPF's y axis points down; a projection of (5, 3) with scaleField (10, 10) gives
                // (50, -30).
                var offsetJobElement = vcTrafo.Column3.xyz.ToProjection(_projection) * scaleField * new dvec2(1d, -1d);
                // The ID is added to ProcessingJobElements under the paint lock. The rest of this
                // pass, with no explicit holders, skips any ID in this set.
                lock (_paintLock)
                {
                    // Tag is the reference element's iteration level for a tiled holder (0 when it
                    // is not a vector graphic), otherwise the processing holder's tile iteration
                    // or 0.
                    ProcessingJobElements.Add(jobElement.JobElementID);
                    processingHolder.Tag = (jobElementHolder.TileItem is not null ? (int)((referenceMarkableJobElement as BaseMarkableVectorGraphic)?.MarkerProfile.IterationLevel ?? default) : (processingHolder.TileItem is not null ? processingHolder.TileItem.Iteration : 0)).ToString();
                }

                var p = processingHolder;
                var i = printc++;
                foreach (var kvp in _jobElementMap)
                {
                    System.Diagnostics.Debug.WriteLineIf(false, $"Processing holders = [{i}]{p.JobElementHolder.JobElement.DisplayLabel}({p.JobElementHolder.JobElement.JobElementID})=>{p.JobElementId}[{p.IterationTag}], [{kvp.Value.Priority}]{kvp.Value.JobElementHolder.JobElement.DisplayLabel}({kvp.Value.JobElementHolder.JobElement.JobElementID})=>{kvp.Value.JobElementId}[{kvp.Value.IterationTag}]");
                }

                System.Diagnostics.Debug.WriteLineIf(false, $"Before Parallel performs, ID = {threadId}");

                // Each element's work runs on the default scheduler and is awaited before the next
                // element, so elements are handled one after another, and its whole body holds
                // _paintLock.
                await System.Threading.Tasks.Task.Factory.StartNew(
                    action: () =>
                    {
                        lock (_paintLock) 
                        {
                            // With no view model nothing is drawn for this element, but the loop
                            // still goes on and releases the semaphore.
                            if (MainWorkspaceViewModel is null)
                                return;

                            JobElementPanel? uiJobElement = null;
                            var isCreated = false;
                            // A tiled holder past iteration 0 gets no new panel in either branch.
                            var skipCreation = jobElementHolder.TileItem is not null && jobElementHolder.TileItem.Iteration != 0;
                            var (isRendered, isSubDisabled) = GetVisibleLocked(jobElementHolder);

                            if (jobElement is BaseMarkableVectorGraphic markableJobElement && !skipCreation)
                            {
                                // A dirty element or configuration never reuses a cached panel, so
                                // its panel is always rebuilt.
                                var isDirtyJobElement = jobElement.IsDirty || markableConfiguration.IsDirty;
                                var markingMode = markableJobElement.MarkerProfile.MarkingMode;
                                var processThreadId = Environment.CurrentManagedThreadId;

                                System.Diagnostics.Debug.WriteLineIf(false, $"Waiting children process, ID = {processThreadId}");

                                System.Diagnostics.Debug.WriteLineIf(false, $"Started children process, ID = {processThreadId}");

                                var isEditMode = jobElementHolder == _editJobElementHolder;

                                // Reuse looks for a mapped panel with the same holder and
                                // iteration tag, takes it out of any group panel or other parent,
                                // and drops it when its edit-mode flag differs so a panel with the
                                // right mode is built.
                                if (_cacheUiElements && !isDirtyJobElement)
                                {
                                    var item = _jobElementMap.Where(x => x.Value.JobElementHolder == jobElementHolder && x.Value.IterationTag == processingHolder.IterationTag).Select(x => x.Key).FirstOrDefault();

                                    if (item is not null)
                                    {
                                        if (item.Parent is JobElementGroupPanel jobElementGroupPanel)
                                            UngroupJobElements(jobElementGroupPanel);

                                        if (item.Parent != this)
                                            RemoveFromParent(item);

                                        if (item.IsEditMode != isEditMode)
                                            item = null;
                                    }

                                    uiJobElement = item!;
                                }

                                if (uiJobElement is null)
                                {
                                    // isCreated marks a new panel so z-index, context menu, map
                                    // entry, transform and dragging are set only once; a reused
                                    // panel keeps the transform it already has.
                                    isCreated = true;
                                    lock (_renderedJobElementsLock)
                                        _renderedJobElements.Add(processingHolder);

                                    System.Diagnostics.Debug.WriteLineIf(false, $"Creating children, ID = {threadId}");

                                    // Full opacity needs a main element that is not sub-disabled
                                    // and whose profile should mark; every other panel is drawn at
                                    // 0.5.
                                    double finalOpacity = isMainJobElement && !isSubDisabled && processingHolder.MarkableProcessConfiguration.MarkerProfile.ShouldMark ? 1d : 0.5;

                                    // Update and rebuild edit thumbs
                                    if (isEditMode && isMainJobElement)
                                    {
                                        EditLayer.ModelMatrix = processingHolder.MarkableProcessConfiguration.ModelMatrix;
                                        EditLayer.Rotation = processingHolder.MarkableProcessConfiguration.Rotation.ProjectRotation(Projection);
                                        EditLayer.Scale = processingHolder.MarkableProcessConfiguration.Scale.ToProjection(Projection);
                                        EditLayer.PenSet = processingHolder.MarkableProcessConfiguration.MarkerProfile.PenSet;
                                        EditLayer.BuildThumbs();
                                        EditLayer.DisposeManipulatedPanel();
                                    }

                                    // PixelScale draws the panel 10000 times larger (scaleField.x
                                    // of 2 gives 20000); the render transform below divides by
                                    // 10000 to bring it back to canvas size.
                                    var renderSettings = new RenderSettings
                                    {
                                        ModelMatrix = vcTrafo,
                                        PixelScale = scaleField.x * 10000,
                                        FlippedAxes = processingHolder.MarkableProcessConfiguration.FlippedAxes,
                                        Projection = _projection,
                                        DisplayJumps = MainWorkspaceViewModel.DisplayJumps,
                                        IsEditMode = isEditMode,
                                        PenSet = processingHolder.MarkableProcessConfiguration.MarkerProfile.PenSet,
                                        Opacity = finalOpacity,
                                        MarkingMode = markableJobElement.MarkerProfile.MarkingMode,
                                        IterationLevel = markableJobElement.MarkerProfile.IterationLevel,
                                        IsAlternate = markableJobElement.MarkerProfile.IsAlternate,
                                        SharpCornerThreshold = MainWorkspaceViewModel.GuiConfigurationSystem?.SharpCornerThreshold ?? Math.PI / 2,
                                        StrokeThickness = MainWorkspaceViewModel.GuiConfigurationUser.DisplayThickness,
                                        GetBoundingBox = x => markableJobElement.GetBoundingBox(x),
                                        IsExecuted = processingHolder.MarkableProcessConfiguration.MarkerProfile.ShouldMark,
                                        IgnoreNonMarked = markableJobElement is BaseMultiCrossSectionVectorGraphic,
                                        TrackingError = GetTrackingError(scanControllers),
                                    };

                                    // Scale and rotation are passed only when the configuration
                                    // says they were set.
                                    if (processingHolder.MarkableProcessConfiguration.RotationScaleSet)
                                    {
                                        renderSettings.Scale = processingHolder.MarkableProcessConfiguration.Scale;
                                        renderSettings.Rotation = processingHolder.MarkableProcessConfiguration.Rotation;
                                    }

                                    // The layer filter applies only in edit mode, with
                                    // HideNonEditLayers on and at least one layer selected.
                                    if (isEditMode && MainWorkspaceViewModel.GuiConfigurationUser.HideNonEditLayers && EditLayer.SelectedLayers.Any())
                                        renderSettings.LayerFilter = EditLayer.SelectedLayers.ToList();

                                    uiJobElement = markableJobElement.VectorGraphicEngine.ExportAsUIElement(renderSettings);

                                    uiJobElement.Label = markableJobElement.PluginMetadata.ShortLabel;

                                    // After the first execution, an element whose initial bounding
                                    // box lies wholly beyond half the canvas plus margin shows a
                                    // centering dialog; with width 800 and a left margin of 0,
                                    // xCenter is 400, so a box with right edge -450 triggers it.
                                    if (!FirstExecution && !_warnedJobElements.Contains(jobElement.JobElementID))
                                    {
                                        var xCenter = _width / 2 + Margin.Left;
                                        var yCenter = _height / 2 + Margin.Top;

                                        if (uiJobElement.BoundingBoxInitial.Right < -xCenter || uiJobElement.BoundingBoxInitial.Left > xCenter || uiJobElement.BoundingBoxInitial.Top > yCenter || uiJobElement.BoundingBoxInitial.Bottom < -yCenter)
                                        {
                                            MainWorkspaceViewModel.DialogService?.ShowSimpleDialog
                                            (
                                                "GeneralDialog",
                                                GUIResources.CenterDialogTitle,
                                                GUIResources.CenterDialogText,
                                                result => { },
                                                ConfirmationType.OK
                                            );
                                        }
                                    }

                                    // The ID is recorded on every creation, even during the first
                                    // execution, so each element is checked at most once and one
                                    // first created then is never checked.
                                    _warnedJobElements.Add(jobElement.JobElementID);
                                }
                            }
                            else
                            {
                                // Bitmap elements get a panel only when a bitmap is loaded and
                                // creation is not skipped.
                                if (jobElement is BaseMarkableBitmapGraphic { BitmapHolder.Bitmap: not null } markableBitmapGraphic && !skipCreation)
                                {
                                    var scale = markableBitmapGraphic.Size;
                                    // Only the x and y scale of the model matrix is applied, so
                                    // the box ignores rotation and translation; below it is
                                    // divided by _pixelToUm.
                                    var bBox = markableBitmapGraphic.GetBoundingBox(GlmSharp.dmat4.Scale(scaleTrafo.x, scaleTrafo.y, 1)); // Scale to pixels
                                    uiJobElement = new JobElementPanel
                                    {
                                        Bitmaps = { (markableBitmapGraphic.GetProcessedBitmap(vcTrafo).Bitmap!, markableBitmapGraphic.Size * scaleField / (dvec2)markableBitmapGraphic.PixelSize * 10000) },
                                        Size = scale,
                                        IsEditMode = false
                                    };

                                    // Top is the negated minimum y, turning the model's upward y
                                    // into the canvas's downward y.
                                    uiJobElement.BoundingBoxInitial = new Rect(bBox.Origin.x / _pixelToUm, -bBox.MinMaxMin.y / _pixelToUm, bBox.Size.x / _pixelToUm, bBox.Size.y / _pixelToUm);

                                    uiJobElement.DimensionX = true;
                                    uiJobElement.DimensionY = true;
                                    // Start and end points are stored as fractions of the bitmap
                                    // size.
                                    uiJobElement.StartPoint = markableBitmapGraphic.GetStartPosition() / scale;
                                    uiJobElement.EndPoint = markableBitmapGraphic.GetEndPosition() / scale;

                                    uiJobElement.ModelMatrix = vcTrafo;
                                    uiJobElement.Rotation = processingHolder.MarkableProcessConfiguration.Rotation;

                                    // The transparent rectangle is moved by the box's x and by the
                                    // negated top edge (y plus height), both in the same
                                    // 10000-scaled units as its width and height.
                                    var bossLeft = -bBox.X / _pixelToUm;
                                    var bossTop = (bBox.Y + bBox.SizeY) / _pixelToUm;

                                    var translateTransform = new TranslateTransform(-bossLeft * 10000, -bossTop * 10000);

                                    var bb = new Rectangle()
                                    {
                                        Width = bBox.SizeX / _pixelToUm * 10000,
                                        Height = bBox.SizeY / _pixelToUm * 10000,
                                        Fill = Brushes.Transparent,
                                        RenderTransform = translateTransform
                                    };
                                     
                                    // The automation ID lets UI automation locate the bounding
                                    // rectangle.
                                    System.Windows.Automation.AutomationProperties.SetAutomationId(bb, "BoundingBox");

                                    uiJobElement.AddBoundingBox(bb);

                                    isCreated = true;
                                    lock (_renderedJobElementsLock)
                                        _renderedJobElements.Add(processingHolder);
                                }
                            }

                            if (uiJobElement is not null)
                            {
                                // These properties are set on both reused and new panels, so every
                                // pass refreshes them.
                                uiJobElement.IsRendered = isRendered;
                                uiJobElement.Cursor = isSubDisabled ? Cursors.Arrow : _jobElementCursor;
                                uiJobElement.ModelMatrix = processingHolder.MarkableProcessConfiguration.ModelMatrix;
                                uiJobElement.FlippedAxes = processingHolder.JobElement.JobElementHolder.MarkableConfiguration.FlippedAxes;
                                uiJobElement.PenSet = processingHolder.MarkableProcessConfiguration.MarkerProfile.PenSet;

                                // Each panel handled in this pass takes the next index, in
                                // processing order.
                                uiJobElement.ExecutionIndex = _executionIndex++;

                                if (isCreated)
                                {
                                    // Main elements get _zNormal and clones _zClone.
                                    Panel.SetZIndex(uiJobElement, isMainJobElement ? _zNormal : _zClone);

                                    if (isMainJobElement)
                                        uiJobElement.ContextMenu = BuildContextMenu(jobElementHolder, uiJobElement);

                                    // Any other panel already mapped to a processing holder equal
                                    // to this one is removed and disposed, so each holder keeps
                                    // one panel.
                                    var existingProcessingHolder = _jobElementMap.Where(x => x.Value == processingHolder).FirstOrDefault();
                                    if (existingProcessingHolder.Key is not null)
                                    {
                                        _jobElementMap.TryRemove(existingProcessingHolder.Key, out _);
                                        existingProcessingHolder.Key.Dispose();
                                    }

                                    _jobElementMap[uiJobElement] = processingHolder;

                                    var matrix = uiJobElement.RenderTransform.Value; // Current matrix

                                    var projectionMatrix = Utils.GetProjectionMatrix(_projection, false);
                                    var rotation = uiJobElement.Rotation.ProjectRotation(_projection);
                                    var sinTheta = Math.Sin(rotation);
                                    var cosTheta = Math.Cos(rotation);

                                    // Rotation terms are divided by 10000 to undo PixelScale, and
                                    // the offset adds canvas origin, current offset and element
                                    // offset; with rotation 0, origin (400, 300), current offset 0
                                    // and element offset (50, -30), M11 is 0.0001 and the offset
                                    // is (450, 270).
                                    var newMatrix = new Matrix(cosTheta / 10000, -sinTheta / 10000, sinTheta / 10000, cosTheta / 10000, offsetCanvasCenter.x + matrix.OffsetX + offsetJobElement.x, offsetCanvasCenter.y + matrix.OffsetY + offsetJobElement.y);

                                    // An existing non-identity MatrixTransform is updated in
                                    // place; otherwise a new transform replaces it.
                                    if (uiJobElement.RenderTransform is MatrixTransform mt && !mt.Matrix.IsIdentity)
                                        mt.Matrix = newMatrix;
                                    else
                                        uiJobElement.RenderTransform = new MatrixTransform(newMatrix);

                                    uiJobElement.UpdateZoom(_zoom);

                                    // Dragging is enabled only for main, not sub-disabled elements
                                    // while manipulation is enabled.
                                    if (EnableManipulation && isMainJobElement && !isSubDisabled)
                                        EnableDrag(uiJobElement);
                                }
                            }

                            // isSubEnabled is false only when HideNonEditJobElements is on, an
                            // element is being edited and this holder is not it; a skipped element
                            // keeps its map entry but gets no tile bound and is not added to
                            // _renderedUiElements.
                            var isSubEnabled = !MainWorkspaceViewModel.GuiConfigurationUser.HideNonEditJobElements || _editJobElementHolder is null || jobElementHolder == _editJobElementHolder;
                            var shouldSkip = !isRendered || !isSubEnabled;
                            Cuboid? tileBound;
                            GlmSharp.dmat4 tileTransform;
                            bool tilePathWithError;
                            if (shouldSkip)
                                return;

                            tileBound = processingHolder.TileItem?.Boundary;
                            tileTransform = processingHolder.TileItem?.ModelMatrix ?? dmat4.Zero;
                            tilePathWithError = processingHolder.TileItem?.IsSkipped ?? false;

                            // A tile bound is drawn once per pass, only for markable elements and
                            // only when _tiles holds no entry whose bound compares equal.
                            if (jobElement is IMarkableJobElement && tileBound is not null && _tiles.All(x => x.bound != tileBound))
                            {
                                _tiles.Add((tileTransform, tileBound, tilePathWithError));
                                DrawTileBounds(tileTransform, tileBound, tilePathWithError);
                            }

                            if (uiJobElement is not null)
                            {
                                // _renderedUiElements collects the panels that are actually shown.
                                _renderedUiElements.Add(uiJobElement);
                                System.Diagnostics.Debug.WriteLineIf(false, $"Children count = {_renderedUiElements.Count}, ID = {threadId}");
                            }
                        }
                    },
                    cancellationToken: CancellationToken.None,
                    creationOptions: TaskCreationOptions.DenyChildAttach,
                    scheduler: TaskScheduler.Default);

                RestoreGroups();

                // With a captured synchronization context the release is posted, so it runs on
                // that context after its current work; otherwise the release happens at once.
                if (synchronizationContext is not null)
                    synchronizationContext.Post(_ => jobElementSemaphore!.Release(), null);
                else
                    jobElementSemaphore!.Release();

                System.Diagnostics.Debug.WriteLineIf(false, $"Finished single job element, ID = {threadId}");
            }

            await System.Threading.Tasks.Task.WhenAll(tasks);
            System.Diagnostics.Debug.WriteLineIf(false, $"Before Semaphore begins");

            Action act = () =>
            {
                System.Diagnostics.Debug.WriteLineIf(false, $"Waiting for semaphores, ID = {Environment.CurrentManagedThreadId}");

                // The lowest index among holders rendered in this pass. It is only evaluated on the
                // UI context.
                var indices = _jobElementHoldersRenderingOrder.Select((item, index) => (item, index)).Where(x => _renderedJobElements.Contains(x.item)).Select(x => (int?)x.index).Min();
                // Min over nullable ints is null when nothing matched, so the index is kept; an
                // order of [A, B, C] with B and C rendered gives 1.
                if (indices is not null)
                    jobElementHolderIndex = (int)indices;

                System.Diagnostics.Debug.WriteLineIf(false, $"Rendered countttttt = {_renderedUiElements.Count}, ID = {Environment.CurrentManagedThreadId}");
            };

            // Both branches wait on the semaphore, but the index update runs only when the current
            // context is the UI one.
            if (SynchronizationContext.Current == uiSyncContext)
            {
                await jobElementSemaphore!.WaitAsync();
                act.Invoke();
            }
            else
            {
                await jobElementSemaphore!.WaitAsync();
            }

            System.Diagnostics.Debug.WriteLineIf(false, $"Semaphore completed, ID = {Environment.CurrentManagedThreadId}");

            // Clearing the field makes the next pass start a new semaphore before the sort runs.
            if (useCurrentSynchronizationContext)
            {
                jobElementSemaphore = null;
                await SortAndPerformerRender();
            }

            // Execution IDs seen in this pass but not processed are added to the omitted set.
            foreach (var id in virtualMarkableConfiguration.ExecutionId.Except(virtualMarkableConfiguration.ProccessedExecutionId))
                _ommittedExecutionId.Add(id);

            // The processed IDs replace the previous set, and any ID processed now but not before
            // is removed from the omitted set; previous {1, 2} and current {2, 3} remove 3. On the
            // first pass nothing is removed.
            var existing = _allExecutionId;
            _allExecutionId = virtualMarkableConfiguration.ProccessedExecutionId.ToHashSet();

            if (existing is not null)
                foreach (var id in _allExecutionId.Except(existing))
                    _ommittedExecutionId.Remove(id);

            System.Diagnostics.Debug.WriteLineIf(false, $"Leaving performing render, ID = {Environment.CurrentManagedThreadId}");
        }

        catch (Exception ex)
        {
            // The exception is written to debug output, and the workspace gets one critical
            // workflow error message.
            System.Diagnostics.Debug.WriteLine(ex);
            OnWorkspaceMessagesChanged(
                new WorkspaceMessagesChangedEventArgs(
                    new[] { new UIMessage(GUIResources.SystemWorkflowError, MessageSeverityType.Critical, MessageDevice.General) }));
        }

        finally
        {
            // Releasing in finally frees the render lock even after an exception, so later renders
            // are not skipped for good.
            _renderTasksLock.Release();
        }
    }
}
