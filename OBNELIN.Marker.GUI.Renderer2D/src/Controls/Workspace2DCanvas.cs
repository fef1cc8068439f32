/*
 * Keeps the selection adorner of the 2D workspace in step with the selected job elements, and
 * rebuilds the canvas children from the results of each processing pass. A click resolves to a
 * JobElementPanel or a JobElementGroupPanel, updates the view model's selection and moves a
 * ResizingAdorner, along with its preview mouse handlers, onto that element. PreRender captures
 * the group rotation and handles a selection-only update. Clear resets the per-pass lists, and
 * OnProcessingStageFinished builds or reuses one panel per cached element and hands geometry
 * drawing to background tasks. PostRender then reconciles Children with the collected panels and
 * tile rectangles and disposes panels that were not reported in the pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using SkiaSharp;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

internal partial class Workspace2DCanvas : BaseWorkspaceCanvas, IDisposable
{
    #region Adorner

    /// <summary>
    /// Handles a click source. A click on a job element selects it, or adds it to the selection
    /// while Ctrl is held, and moves the adorner to it. A click on the canvas itself or on the zoom
    /// viewer clears the edit holder, the adorner, any group and the whole selection.
    /// </summary>
    private void AddRemoveSelectedJobElement(object source)
    {
        if (source != this && source != _zoomViewer)
        {
            // detect the parent
            if (source is not FrameworkElement { } frameworkElement) return;

            // remove children if a child was clicked
            if (frameworkElement is not JobElementGroupPanel)
            {
                // The click usually lands on a shape inside a panel, so the code walks up the
                // logical parents until it reaches the owning JobElementPanel, or null if there is
                // none.
                while (frameworkElement is not null and not JobElementPanel)
                {
                    frameworkElement = frameworkElement.Parent as FrameworkElement;
                }
            }

            // A source with no JobElementPanel ancestor is ignored, and in that case the selection
            // refresh command at the end is not run either.
            if (frameworkElement is null) return;

            // remove child if an already grouped child is clicked
            if (frameworkElement.Parent is JobElementGroupPanel groupPanel) frameworkElement = groupPanel;

            // update selected items
            var multiSelection = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            // At this point frameworkElement is a JobElementPanel or its group, and both are cast
            // to Panel here.
            UpdateSelectedItems((Panel)frameworkElement, multiSelection);

            // Clicking the element that already carries the adorner changes only the selection. It
            // returns before the refresh command runs.
            if (_adornedElement == frameworkElement) return;
            RemoveAdorner();

            // Clicking an element outside the current group dissolves the group before a new
            // adorner target is chosen.
            if (_jobElementGroup is not null && frameworkElement != _jobElementGroup) UngroupJobElements(_jobElementGroup);

            AddAdorner();
        }
        else
        {
            // Clearing _editJobElementHolder here stops AddAdorner from choosing the edited
            // element's panel again later.
            _editJobElementHolder = null;
            RemoveAdorner();
            UngroupJobElements(_jobElementGroup);
            MainWorkspaceViewModel.SelectedItems.Clear();
        }

        // The refresh runs after the selection and adorner changes above, so observers see the
        // final selection.
        MainWorkspaceViewModel.RefreshSelectedJobElementsCommand.Execute(EventArgs.Empty);
    }

    /// <summary>
    /// Undoes everything AddAdorner attaches. It does nothing unless both the adorner layer and the
    /// adorner exist, so it can be called on every render without checks.
    /// </summary>
    private void RemoveAdorner()
    {
        if (_aLayer is null || _adorner is null) return;
        _adorner.Redraw -= ResizeAdorner_Redraw;
        _aLayer.Remove(_adorner);
        ZoomViewer.PreviewMouseMove -= MouseMoveEventListener;
        ZoomViewer.PreviewMouseDown -= MousePressEventListener;
        ZoomViewer.PreviewMouseUp -= MouseReleaseEventListener;
        // The adorned element loses the mouse handlers, returns to the normal Z order and a
        // locked panel gets the plain arrow cursor.
        if (_adornedElement is not null)
        {
            _adornedElement.PreviewMouseMove -= MouseMoveEventListener;
            _adornedElement.PreviewMouseDown -= MousePressEventListener;
            _adornedElement.PreviewMouseUp -= MouseReleaseEventListener;
            Panel.SetZIndex(_adornedElement, _zNormal);
        }
        // The adorner is disposed only after it has been taken out of the layer and its Redraw
        // handler has been removed, so a late redraw cannot reach a disposed adorner.
        _adorner.Dispose();
        // Only a single JobElementPanel carries IsSelected and a lock-dependent cursor. Any other
        // adorned element just gets the job element cursor back.
        if (_adornedElement is JobElementPanel panel)
        {
            panel.IsSelected = false;
            var isLocked = GetLocked(panel);
            panel.Cursor = isLocked ? Cursors.Arrow : _jobElementCursor;
        }
        else if (_adornedElement is FrameworkElement frameworkElement)
            frameworkElement.Cursor = _jobElementCursor;
        _adornedElement = null;
        _adorner = null;
    }

    /// <summary>
    /// Returns true only when the panel is mapped to a processing holder whose view model reports
    /// it as locked. An unmapped panel, or a holder without a view model, counts as unlocked.
    /// </summary>
    private bool GetLocked(JobElementPanel panel)
    {
        // _jobElementMap links each panel to the ProcessingHolder that last rendered it.
        if (!_jobElementMap.TryGetValue(panel, out var processingHolder)) return false;

        var jobElementHolderViewModel = GetJobElementHolderViewModel(processingHolder.JobElementHolder);
        if (jobElementHolderViewModel is null) return false;

        // Only the second part of the visible/locked tuple is used.
        var (_, isLocked) = GetVisibleLocked(jobElementHolderViewModel);
        return isLocked;
    }

    /// <summary>
    /// Chooses the element to adorn and attaches a ResizingAdorner to it, centering the view first
    /// if a center mode is set. Unless force is true, an existing adorner is kept.
    /// </summary>
    private void AddAdorner(bool force = false)
    {
        // BeginInvoke queues the work on the dispatcher, so the caller returns before the adorner
        // exists. Two queued calls run one after the other, and the second one exits early because
        // of the check below.
        Dispatcher?.BeginInvoke(() =>
        {
            if (_adorner is not null && !force) return;

            RemoveAdorner();

            // The element is chosen in this order: an existing group, then the panel of the
            // element being edited, then the current selection.
            if (_jobElementGroup is not null)
                _adornedElement = _jobElementGroup;
            else if (_editJobElementHolder?.LastProcessingHolder.JobElement is BaseMarkableJobElement editJobElement &&
                     editJobElement.JobElementArtifact is JobElementPanel artifact)
                _adornedElement = artifact;
            else
            {
                // With nothing selected and no group or edit element, no adorner is attached and
                // no centering happens.
                if (MainWorkspaceViewModel.SelectedItems.Count <= 0) return;
                var selectedJobElements = MainWorkspaceViewModel.SelectedItems
                    .Select(x => x.JobElementHolder.JobElement as BaseMarkableJobElement)
                    .ToList();
                // Every selected element must be markable and have a panel artifact. One element
                // without one cancels adorning for the whole selection.
                if (!selectedJobElements.All(x =>
                        x is not null && x.JobElementArtifact is JobElementPanel or JobElementGroupPanel)) return;
                var jobElements = selectedJobElements.Select(x => (JobElementPanel)x.JobElementArtifact).ToList();
                if (jobElements.Count == 0) return;
                // A single selection adorns its own panel. Two or more are wrapped in a new
                // JobElementGroupPanel, which starts with the rotation PreRender kept in
                // _multiSelection.
                if (jobElements.Count == 1)
                {
                    _adornedElement = jobElements[0];
                }
                else
                {
                    _jobElementGroup = new JobElementGroupPanel(jobElements, _multiSelection.rotation);

                    // The members lose their own selection state because the group now carries the
                    // adorner.
                    foreach (var item in jobElements) item.IsSelected = false;

                    _adornedElement = _jobElementGroup;
                }
            }

            // The view is centered on the selection before the edit-mode check below, so centering
            // also happens while a job is executing.
            switch (MainWorkspaceViewModel.GuiConfigurationUser.CommandCenterMode)
            {
                case CenterMode.CenterToCenter:
                {
                    // The panel centers of all selected elements are summed, then converted from
                    // units to pixels by dividing by UnitToUm and multiplying by Zoom. For
                    // example, a sum of 5000 with UnitToUm 1000 and Zoom 2 gives 10 px.
                    double centerX = 0, centerY = 0;

                    foreach (JobElementPanel jobElement in MainWorkspaceViewModel.SelectedItems
                                 .Select(item => item.JobElementHolder.JobElement.JobElementArtifact))
                    {
                        centerX += jobElement.CenterX;
                        centerY += jobElement.CenterY;
                    }

                    var ratio = MainWorkspaceViewModel.UnitToUm;
                    _zoomViewer.CenterToPoint(new Point(centerX / ratio * Zoom, centerY / ratio * Zoom), true);
                    break;
                }
                case CenterMode.CenterCommand:
                {
                    double offsetX = 0, offsetY = 0;

                    // Collects, for each selected item, every visible panel in _jobElementMap that
                    // belongs to the item's JobElementHolder, so one holder with several panels
                    // contributes each of them.
                    foreach (var markableHolder in
                             from BaseSelectedJobItem item in MainWorkspaceViewModel.SelectedItems
                             select _jobElementMap
                                 .Where(x =>
                                     x.Value.JobElementHolder == item.JobElementHolder &&
                                     x.Key.IsVisible).ToList() as IList<KeyValuePair<JobElementPanel,
                                     ProcessingHolder>>)
                    {
                        foreach (var pair in markableHolder)
                        {
                            offsetX += pair.Key.CenterX;
                            offsetY += pair.Key.CenterY;
                        }
                    }

                    // Only the horizontal position decides whether to scroll. With
                    // HorizontalOffset 100 and a scrollable width of 500, a point at x = 650 lies
                    // outside 100…600 and is centered, while x = 300 leaves the view unchanged.
                    var ratio = MainWorkspaceViewModel.UnitToUm;
                    var offsetXPixel = offsetX / ratio * Zoom;
                    var scrollX = ZoomViewer.HorizontalOffset;

                    var viewerWidth = _zoomViewer.ScrollableArea.X;

                    if (offsetXPixel < scrollX || offsetXPixel > scrollX + viewerWidth)
                    {
                        _zoomViewer.CenterToPoint(new Point(offsetXPixel, offsetY / ratio * Zoom));
                    }

                    break;
                }
            }

            // Outside the Selector edit mode, or while a job runs, the target and any group are
            // still chosen but no adorner or mouse handlers are attached.
            if (MainWorkspaceViewModel.GuiConfigurationUser.EditMode != RenderEditMode.Selector ||
                MainWorkspaceViewModel.IsJobExecuting) return;

            // The adorner layer is looked up from the adorned element itself, so a group and a
            // single panel each use the layer above them.
            _aLayer = AdornerLayer.GetAdornerLayer(_adornedElement);
            _adorner = new ResizingAdorner(_adornedElement);
            if (_adornedElement is JobElementPanel panel) panel.IsSelected = true;

            ScrollViewer scrollViewer = ZoomViewer;

            // The handlers go on both the adorned element and the zoom viewer, so a drag keeps
            // receiving events after the pointer leaves the element. RemoveAdorner takes off
            // exactly this set.
            _adornedElement.PreviewMouseMove += MouseMoveEventListener;
            _adornedElement.PreviewMouseDown += MousePressEventListener;
            _adornedElement.PreviewMouseUp += MouseReleaseEventListener;
            scrollViewer.PreviewMouseMove += MouseMoveEventListener;
            scrollViewer.PreviewMouseDown += MousePressEventListener;
            scrollViewer.PreviewMouseUp += MouseReleaseEventListener;

            // Raising the Z index by one above _zNormal draws the adorned element over its
            // siblings. RemoveAdorner puts it back to _zNormal.
            Panel.SetZIndex(_adornedElement, _zNormal + 1);
            _aLayer.Add(_adorner);
            // Redraw is subscribed last, after the adorner is in the layer, so no redraw can
            // arrive before the adorner is fully set up.
            _adorner.Redraw += ResizeAdorner_Redraw;
        });
    }

    public void RefreshAdorner()
    {
        // Only repaints the existing adorner. It does nothing when no adorner is attached.
        _adorner?.InvalidateVisual();
    }

    /// <summary>
    /// Runs after the adorner reports a change. It re-renders with the flags (false, null, true,
    /// false) and then pushes the new transformation to the view model.
    /// </summary>
    private async void ResizeAdorner_Redraw()
    {
        // ConfigureAwait(false) means UpdateTransformation may run on a thread-pool thread rather
        // than the dispatcher thread.
        await RenderAsync(false, null, true, false).ConfigureAwait(false);
        MainWorkspaceViewModel.UpdateTransformation();
    }

    #endregion

    #region Render methods

    /// <summary>
    ///     A new job document renders its workspace from scratch.
    /// </summary>
    protected override void UpdateDataContext() => _ = RenderAsync(true, null, false, false);

    /// <summary>
    ///     Pre render calculations
    /// </summary>
    protected override void PreRender(bool clearCache, JobElementHolder editJobElementHolder, bool keepCurrentEdit,
        bool onlyUpdateSelection)
    {
        // UpdateFieldLayout runs first so that every step below works with the current field
        // geometry.
        UpdateFieldLayout();

        // A group's rotation and transform center carry over only while a group with more than one
        // selected item is adorned and no center reset is pending. Otherwise the next group starts
        // unrotated with no stored center.
        if (_adornedElement is JobElementGroupPanel &&
            _adorner is ResizingAdorner resizingAdorner &&
            MainWorkspaceViewModel.SelectedItems.Count > 1 &&
            !_resetCenter)
        {
            _multiSelection = (resizingAdorner.Rotation + _deltaRotation, resizingAdorner.TransformCenterWorld);
        }
        else
        {
            _multiSelection = (0, null);
        }

        // _deltaRotation and _resetCenter are used once per render and cleared here, so they never
        // apply twice.
        _deltaRotation = 0;
        _resetCenter = false;

        // Fast path for a selection change inside the element already being edited, without
        // clearing the cache. If it does not mark the element dirty, it returns before the usual
        // selection handling below.
        if (onlyUpdateSelection && editJobElementHolder is not null && editJobElementHolder == EditJobElementHolder 
                                && !clearCache && MainWorkspaceViewModel is not null)
        {
            var requireMarkDirty = false;
            // The layer selection is copied before UpdateSelectedThumbs runs, so a change can be
            // found by comparing the set before and after.
            var selectedLayers = EditLayer.SelectedLayers.ToHashSet();
            var commandCenterMode = MainWorkspaceViewModel.GuiConfigurationUser.CommandCenterMode;
            var results =
                EditLayer.UpdateSelectedThumbs(commandCenterMode != CenterMode.None);

            // When non-edit layers are hidden, a change in the selected layers changes what is
            // drawn. Marking the configuration dirty then forces a full update instead of just a
            // redraw.
            if (MainWorkspaceViewModel.GuiConfigurationUser.HideNonEditLayers)
                requireMarkDirty = !selectedLayers.SetEquals(EditLayer.SelectedLayers);

            if (requireMarkDirty) editJobElementHolder.MarkableConfiguration.IsDirty = true;
            else
            {
                if (results.HasValue)
                {
                    // viewerPosition is this canvas's origin expressed in SKElement coordinates.
                    // It is subtracted below to turn a thumb position back into canvas
                    // coordinates.
                    var viewerPosition = TranslatePoint(new Point(0, 0), SKElement);
                    const double tol = 10d;

                    // The view re-centers when the mode is CenterToCenter, or when the thumb lies
                    // within 10 px of the left, right, top or bottom edge, or beyond it. With a
                    // width of 800, x = 795 is past 790 and triggers centering, while x = 400, y =
                    // 300 in an 800×600 element does not.
                    if (!(commandCenterMode != CenterMode.CenterToCenter && results.Value.x >= tol &&
                          results.Value.x <=
                          SKElement.ActualWidth - tol && results.Value.y >= tol) ||
                        results.Value.y >
                        SKElement.ActualHeight - tol)
                    {
                        _zoomViewer.CenterToPoint(new Point(results.Value.x - viewerPosition.X,
                            results.Value.y - viewerPosition.Y), true);
                        return;
                    }
                }

                // When no centering is needed, only the Skia surface is repainted. The panels and
                // adorner stay as they are.
                RedrawSKElement();
                if (editJobElementHolder is null) AddAdorner();
                return;
            }
        }

        // With keepCurrentEdit set, the edit holder and adorner are left as they are.
        if (!keepCurrentEdit)
        {
            // When the same clean element is still being edited and the cache is kept, only the
            // adorner is re-attached. Any other case goes through SelectJobElementHolder.
            if (_editJobElementHolder == editJobElementHolder && editJobElementHolder is not null &&
                editJobElementHolder.MarkableConfiguration.IsDirty == false &&
                editJobElementHolder.JobElement is not BaseMarkableVectorGraphic { IsDirty: true } &&
                !clearCache)
            {
                AddAdorner();
            }
            else SelectJobElementHolder(editJobElementHolder, false);
        }
    }

    /// <summary>
    ///     Clear rendered job elements
    /// </summary>
    protected override void Clear(bool clearCache)
    {
        // _clearChildrenLock is also taken by PostRender, so the lists it reads cannot be cleared
        // while it is reconciling Children.
        lock (_clearChildrenLock)
        {
            // These lists are refilled during the pass and read by PostRender to decide which
            // children stay.
            _renderedUiElements.Clear();
            _tiles.Clear();
            _tileUiElements.Clear();

            // Remove custom UIElements
            Dispatcher?.Invoke(() =>
            {
                // Children can only be changed on the dispatcher thread, so the removal runs
                // synchronously through Invoke before the list is emptied.
                foreach (var item in _customUIJobElements)
                    Children.Remove(item);
            });
            _customUIJobElements.Clear();
        }

        // With clearCache, every panel and the edit layer's manipulated panel are disposed and the
        // map is emptied, so every element gets a new panel. Without it, panels are kept and only
        // marked as not rendered, so they can be reused.
        if (clearCache)
        {
            Dispatcher?.Invoke(() =>
            {
                if (_jobElementGroup is not null) UngroupJobElements(_jobElementGroup);
                // A group is dissolved before its member panels are disposed.
                foreach (var jobElement in _jobElementMap.Keys)
                    jobElement.Dispose();
                EditLayer?.DisposeManipulatedPanel();
            });
            _jobElementMap.Clear();
        }
        else
        {
            foreach (var jobElement in _jobElementMap.Keys) jobElement.IsRendered = false;
        }

        // Resets the running fallback index that OnProcessingStageFinished gives each rendered
        // element.
        _executionIndex = 0;

        if (MainWorkspaceViewModel is null) return;
        var jobDefinition = MainWorkspaceViewModel?.JobDefinition;
        // Every scan controller of the job starts the pass with a fresh JobStatistics entry, so
        // the statistics of the last pass do not add up.
        var scanControllers = jobDefinition!.GetScanControllers();
        MainWorkspaceViewModel.ExecutionTimeMap.Clear();
        foreach (var scanController in scanControllers)
            MainWorkspaceViewModel.ExecutionTimeMap.TryAdd(scanController, new JobStatistics());

        // New collection instances replace the old ones, with the rendered list swapped under its
        // own lock.
        _updatedJobElements = [];
        lock (_renderedJobElementsLock)
        {
            _renderedJobElements = [];
        }
        _customUIJobElements = [];
    }

    /// <summary>
    /// Reconciles the canvas children with what the pass produced, repaints, disposes panels of
    /// elements that were not reported in this pass, and re-attaches the adorner.
    /// </summary>
    protected override async void PostRender()
    {
        lock (_clearChildrenLock)
        {
            Dispatcher?.Invoke(() =>
            {
                // The loop runs backwards, so RemoveAt does not shift the indices still to be
                // visited. Grouped panels, single panels and tile rectangles that were not
                // produced in this pass are removed, and other children are left alone.
                for (int index = Children.Count - 1; index >= 0; index--)
                {
                    var child = Children[index];
                    switch (child)
                    {
                        case JobElementGroupPanel groupPanel:
                            {
                                for (int i = groupPanel.Children.Count - 1; i >= 0; i--)
                                {
                                    // Group children are cast to JobElementPanel, so a group is
                                    // expected to hold only job element panels.
                                    var jobElementPanel = (JobElementPanel)groupPanel.Children[i];
                                    var panelID = jobElementPanel.Guid;
                                    if (!_renderedUiElements.Any(x => x.Guid == panelID))
                                        groupPanel.Children.RemoveAt(i);
                                }

                                break;
                            }
                        case JobElementPanel jobElementPanel:
                            {
                                var panelID = jobElementPanel.Guid;
                                if (!_renderedUiElements.Any(x => x.Guid == panelID))
                                    Children.RemoveAt(index);
                                break;
                            }
                        case Rectangle rectangle:
                            {
                                if (!_tileUiElements.Contains(rectangle))
                                    Children.RemoveAt(index);
                                break;
                            }
                    }
                }

                // Collects the Guids of the remaining panels, including those inside groups, so a
                // rendered panel that already sits in a group is not added a second time at top
                // level.
                var allGuids = new HashSet<Guid>();
                foreach (var child in Children)
                {
                    switch (child)
                    {
                        case JobElementPanel jobElementPanel:
                            allGuids.Add(jobElementPanel.Guid);
                            break;
                        case JobElementGroupPanel groupPanel:
                            {
                                foreach (var child1 in groupPanel.Children)
                                {
                                    allGuids.Add(((JobElementPanel)child1).Guid);
                                }

                                break;
                            }
                    }
                }

                // Panels rendered in this pass that are not yet on the canvas are added here.
                foreach (var jobElementPanel in _renderedUiElements)
                {
                    if (!allGuids.Contains(jobElementPanel.Guid))
                        Children.Add(jobElementPanel);
                }

                // Tile rectangles from DrawTileBounds only become visible at this step.
                foreach (var rectangle in _tileUiElements)
                {
                    if (!Children.Contains(rectangle))
                        Children.Add(rectangle);
                }

                // After the removals a group may be empty or left with a single member. An empty
                // group is removed, and a single-member group is dissolved.
                for (int index = Children.Count - 1; index >= 0; index--)
                {
                    var child = Children[index];
                    // remove empty groups and ungroup groups with 1 element
                    if (child is JobElementGroupPanel groupPanel)
                    {
                        if (groupPanel.Children.Count == 0)
                            Children.Remove(child);
                        else if (groupPanel.Children.Count == 1)
                            UngroupJobElements(groupPanel);
                    }
                }
            });

            // Invoke takes an argument array, and false is passed as the single argument of
            // AddSetRemoveGuideLineShapes.
            object[] param = [false];
            Dispatcher?.Invoke(AddSetRemoveGuideLineShapes, param);
        }

        // The repaint and the status update run outside the lock and are awaited, so the
        // stale-panel cleanup below starts only after them.
        if (Dispatcher != null)
            await Dispatcher.BeginInvoke(() =>
            {
                RedrawSKElement();
                WorkspaceAdorner?.UpdateStatus(false, _editJobElementHolder is not null);
            });

        // A panel is stale when its processing holder was not recorded in _updatedJobElements
        // during this pass. Stale panels are taken out of the map and disposed on the dispatcher.
        var toRemove = _jobElementMap
            .Where(x => !_updatedJobElements.Contains(x.Value))
            .Select(x => x.Key).ToList();

        if (toRemove.Any())
            Dispatcher?.Invoke(() =>
            {
                foreach (var panel in toRemove)
                {
                    _jobElementMap.TryRemove(panel, out _);
                    panel.Dispose();
                }
            });

        // The adorner is attached last, once Children contains the final panels.
        AddAdorner();
    }

    /// <summary>
    /// Called for each finished processing stage. For a cached markable element it reuses or
    /// creates the element's panel and registers it for PostRender. It then starts a background
    /// task that draws the geometry and updates the execution statistics.
    /// </summary>
    internal protected override void OnProcessingStageFinished(object sender, ProcessingStageFinishedEventArgs e)
    {
        if (MainWorkspaceViewModel is null) return;
        var processingHolder = e.JobElement;
        var jobElementHolder = processingHolder.JobElementHolder;
        var jobElement = jobElementHolder.JobElement;

        // The holder is recorded before any early return, so PostRender keeps its panel even when
        // nothing is redrawn.
        _updatedJobElements.Add(processingHolder);

        // Only the Cached stage produces canvas output. Other wait types stop here.
        if (e.WaitType != JobElementExecutor.WaitType.Cached) return;

        if (!e.IgnoreScanController)
        {
            // Unless scan controllers are ignored, only dynamic vector graphics continue, and only
            // while mark-on-the-fly is enabled.
            if (MainWorkspaceViewModel.JobDefinition.MarkOnTheFlyMode == MarkOnTheFlyMode.Disabled ||
                jobElement is not BaseMarkableVectorGraphic { IsDynamic: true }) return;

            // A dynamic element's old panel is unregistered and its holder removed from the
            // rendered list. Without that, the duplicate check further down would skip the new
            // output.
            var panel = GetPanelFromProcessingHolder(processingHolder);
            if (panel is not null)
            {
                _jobElementMap.TryRemove(panel, out _);
                Dispatcher?.Invoke(() => { panel.IsRendered = false; });
                lock (_renderedJobElementsLock)
                {
                    _renderedJobElements.Remove(processingHolder);
                }
            }
        }

        // Holders beyond their maximum execution count are not drawn.
        if (processingHolder.IsBeyondMaxExecutions) return;

        // Reads as IsSingleOutputContent || (SplitMaster set && SplitMaster differs from the
        // holder). Single-output content and split parts other than the master stop here.
        if (processingHolder.IsSingleOutputContent || processingHolder.SplitMaster is not null &&
            processingHolder.SplitMaster != processingHolder.JobElementHolder) return;

        lock (_renderedJobElementsLock)
        {
            // At most one panel per JobElementID is built in a pass. Tiles are never added to this
            // list, so they are not subject to this check.
            if (_renderedJobElements.Any(x =>
                    x.JobElementHolder.JobElement.JobElementID == jobElement.JobElementID)) return;
        }

        // A dirty configuration marks the whole job dirty, except during the first execution.
        if (e.ProcessMarkableConfiguration.IsDirty && FirstExecution == false)
        {
            Debug.WriteLineIf(false,
                "Render " + MainWorkspaceViewModel?.JobDefinitionLabel + " set dirty.");
            MainWorkspaceViewModel.IsJobDirty = true;
        }

        // isMainJobElement reads IsEditable.
        var isMainJobElement = processingHolder.IsEditable;

        // sendToBack is true when the element is in the current selection.
        var sendToBack = MainWorkspaceViewModel.SelectedItems.Any(x =>
            x.JobElementHolder.JobElement.JobElementID ==
            jobElement.JobElementID);
        if (jobElement is BaseMarkableJobElement markableJobElement)
        {
            var markableConfiguration = e.ProcessMarkableConfiguration;
            var scanControllers = new HashSet<BaseScanController>();

            // The element's allowed scan controllers are used. An empty set falls back to all scan
            // controllers of the job.
            foreach (var item in markableJobElement.AllowedScanControllers) scanControllers.Add(item);

            if (scanControllers.Count == 0)
                scanControllers.UnionWith(MainWorkspaceViewModel.JobDefinition.GetScanControllers());

            var vcTrafo = markableConfiguration.ModelMatrix;

            // A NaN anywhere in the model matrix stops rendering with an exception that names the
            // element and lists all sixteen values.
            if (vcTrafo.Any(x => double.IsNaN(x)))
                throw new NotFiniteNumberException(jobElement.PluginMetadata.ShortLabel +
                                                   ": Corrupt transformation ( " + string.Join(", ", vcTrafo.Values1D) + " )");

            var scaleTrafo = new dvec3(vcTrafo.Column0.Length, vcTrafo.Column1.Length, vcTrafo.Column2.Length);

            // Pixels per unified-field unit on each axis. With a width of 800, a height of 600 and
            // a field of 100000×75000, both factors are 0.008. Before the canvas has a size, 800
            // divided by the field height is used for both axes.
            var scaleField = (Math.Abs(_width) > _delta && Math.Abs(_height) > _delta)
                ? new dvec2(_width, _height) / _unifiedFieldSize.xy
                : new dvec2(800d / _unifiedFieldSize.y);

            var offsetCanvasCenter = _origin;
            var offsetJobElement = vcTrafo.Column3.xyz.ToProjection(_projection)
                                   * scaleField
                                   * new dvec2(1d, -1d);

            var threadId = Environment.CurrentManagedThreadId;
            Debug.WriteLineIf(false, $"Started children handler, ID = {threadId}");

            Dispatcher?.Invoke(() =>
            {
                // The element's artifact is reused when it already is a JobElementPanel. Otherwise
                // a new panel is built from the stage's configuration and stored as the artifact.
                if (jobElement.JobElementArtifact is not JobElementPanel panel)
                {
                    jobElement.JobElementArtifact =
                        panel = new JobElementPanel
                        {
                            Label = jobElement.PluginMetadata.ShortLabel,
                            ModelMatrix = markableConfiguration.ModelMatrix,
                            FlippedAxes = markableConfiguration.FlippedAxes,
                            ConvexEdges = e.ConvexEdges
                        };
                }

                jobElement.JobElementArtifact.RefreshTrafo();
                jobElement.JobElementArtifact.RefreshStyle();

                // The artifact updater runs between BeginReplay and EndReplay only when
                // GetCanBeginReplay allows it and the holder is not a tile.
                var canBeginReplay = GetCanBeginReplay(processingHolder) && !processingHolder.IsTile;
                if (canBeginReplay) jobElement.JobElementArtifact.BeginReplay();

                var elementGeometry = markableJobElement.JobElementArtifactUpdater(processingHolder, panel);

                if (canBeginReplay) jobElement.JobElementArtifact.EndReplay();

                // With no geometry the panel is not registered, shown or drawn. The artifact of an
                // editable element is additionally put into replay.
                if (elementGeometry is null)
                {
                    if (isMainJobElement)
                        jobElement.JobElementArtifact.BeginReplay();
                    return;
                }

                // The map entry is added only for a new panel, so a reused panel keeps the holder
                // it was first mapped to.
                if (!_jobElementMap.ContainsKey(panel))
                    _jobElementMap.TryAdd(panel, e.JobElement);

                var visibilityTrafoScaleAware = new ScaleAwareTransformation(vcTrafo, scaleField);

                // ElementIndex takes the running counter, which Clear resets to 0. The view
                // model's execution order overrides it when it has an entry for the element.
                var executionStatus = new JobElementExecutionStatus
                {
                    Trafo = vcTrafo,
                    TrafoScaled = visibilityTrafoScaleAware,
                    Data = panel,
                    ExecutionTimeState = ExecutionTimeState.Evaluating,
                    Generation = jobElementHolder.RenderingExecuted,
                    ScanControllers = scanControllers,
                    ElementIndex = _executionIndex++
                };

                if (MainWorkspaceViewModel.ExecutionOrder.TryGetValue(jobElementHolder.JobElement, out var execIndex))
                    executionStatus.ElementIndex = execIndex;

                // NormalColor stores the base color before the locate highlight below may turn the
                // panel magenta.
                panel.NormalColor = panel.Color;
                // The panel counts as rendered while any scan controller's statistics are still
                // Inactive or Evaluating.
                panel.IsRendered = MainWorkspaceViewModel != null &&
                                   MainWorkspaceViewModel.ExecutionTimeMap.Any(x =>
                                       x.Value.ExecutionTimeState is ExecutionTimeState.Inactive or
                                           ExecutionTimeState.Evaluating);

                var isEditing = Keyboard.IsKeyDown(Key.F2);
                // Holding F2 hides every panel rendered during that call. Otherwise the per-canvas
                // visibility entry decides, and it is created with the Initial state on first
                // access.
                var visible = !isEditing && MainWorkspaceViewModel.VisibilityStatusPer2DCanvas
                                                                        .GetOrAdd(markableJobElement, ROVectorGraphicKeyDataViewModel2D.Initial)
                                                                        .IsVisible;

                panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

                var executionID = jobElement.GetType().FullName + JobElement.BaseJobElement._separator + jobElementHolder.IndexNumber;
                // The element that matches _locateElementID, built from type name, separator and
                // index number, is shown in magenta. The view zooms to it without waiting.
                if (executionID == _locateElementID)
                {
                    panel.Color = Colors.Magenta;
                    _ = FocusZoomAsync();
                }

                // _renderedUiElements is what PostRender uses to decide which panels stay on the
                // canvas.
                _renderedUiElements.Add(panel);

                // Only non-tile holders enter the rendered list, so tiles of one element never
                // block each other in the duplicate check.
                if (!processingHolder.IsTile)
                    lock (_renderedJobElementsLock)
                        _renderedJobElements.Add(processingHolder);

                // The label is the element's 1-based position in the job, so the third element is
                // shown as "3: " followed by its short label.
                var mainJobElementIndex = MainWorkspaceViewModel.JobDefinition.JobElements.ToList().IndexOf(jobElementHolder);
                var primarySecondaryText = mainJobElementIndex + 1 + ": " + jobElement.PluginMetadata.ShortLabel;

                if (processingHolder.IsMainProcessingGeneration)
                {
                    panel.PrimarySecondaryText = primarySecondaryText;
                }

                if (processingHolder.SplitMaster is not null && processingHolder.SplitMaster != jobElementHolder)
                    panel.PrimarySecondaryText = $"{mainJobElementIndex + 1}[{jobElementHolder.SplitInfo}]: {jobElement.PluginMetadata.ShortLabel}";

                // Shapes and lines are cleared on the UI thread before the background task refills
                // them.
                panel.Shapes.Clear();
                panel.Lines?.Clear();

                // A selected element's artifact runs SendToBackCommand.
                if (sendToBack)
                    jobElement.JobElementArtifact.SendToBackCommand.Execute(null);

                // Scan controllers with different signal clocks make RemoveAndAddExecutionStatus
                // handle the status. A single shared clock skips that step.
                if (executionStatus.ScanControllers.Select(sc => sc.SignalClock).Distinct().Count() > 1)
                    RemoveAndAddExecutionStatus(processingHolder, executionStatus);

                // Every markable element reaching this line must implement
                // IVectorGraphicDataReferenceModel, otherwise the cast throws. Its data is read
                // here on the UI thread before the background task starts.
                var vectorGraphicDataReferenceModel = (IVectorGraphicDataReferenceModel)jobElement;

                var data = vectorGraphicDataReferenceModel.ReferenceModelVectorGraphicData;
                var layer = vectorGraphicDataReferenceModel.Layer;
                var traverseGraph = vectorGraphicDataReferenceModel.TraverseGraph;
                var reduceTravelDistanceSkeleton =
                    vectorGraphicDataReferenceModel.ReduceTravelDistanceSkeletonSize;

                // Drawing runs on the thread pool. The task is kept in _renderTasks, and errors
                // are reported through ContinueWithException with the element's label.
                _renderTasks.Add(
                    ContinueWithException(
                        Task.Run(() =>
                        {
                            var elementType = BaseDPOptimizer<JobElementPanel>.RenderType.NonLineExerting;

                            // When the panel reports an Identical transformation hit,
                            // mark-on-the-fly is off or in a dynamic mode, and the content is not
                            // single-output, the geometry is disposed and nothing is redrawn.
                            if (panel.TrafoHit == ScaledTransformationHit.Identical &&
                                (MarkOnTheFlyModeView == null ||
                                 MarkOnTheFlyModeView is MarkOnTheFlyMode.RotationalDynamic ||
                                 MarkOnTheFlyModeView is MarkOnTheFlyMode.UnidirectionalDynamic) &&
                                !processingHolder.IsSingleOutputContent)
                            {
                                elementGeometry.Dispose();
                                return;
                            }

                            // RenderGeometry can change elementType through ref. Tiles are drawn
                            // with the single-element-repetition mode, and everything else with
                            // both modes.
                            var lineSegments = RenderGeometry(markableJobElement, panel, markableConfiguration,
                                scanControllers, elementGeometry, visibilityTrafoScaleAware,
                                ref elementType, new DrawInfo(data, layer, traverseGraph, reduceTravelDistanceSkeleton),
                                processingHolder.IsTile
                                    ? ProcessModusToEnableMarkOnTheFly.SingleElementRepetition
                                    : ProcessModusToEnableMarkOnTheFly.Both);

                            // A null Dispatcher ends the task before any status or statistics are
                            // written.
                            if (Dispatcher == null) return;

                            // An element drawn as pixels counts as reached and has no line
                            // segments. Otherwise the segments come from RenderGeometry, or from
                            // the geometry transformed by the status matrix when RenderGeometry
                            // returned none.
                            if (elementType == BaseDPOptimizer<JobElementPanel>.RenderType.DrawnAsPixel)
                            {
                                executionStatus.ExecutionTimeState = ExecutionTimeState.Reached;
                            }
                            else
                            {
                                executionStatus.LineSegments =
                                    lineSegments ?? elementGeometry.ToLineSegments(executionStatus.Trafo);
                            }

                            // The first element of a scan controller creates its statistics; later
                            // ones fold their status into the existing entry.
                            foreach (var scanController in executionStatus.ScanControllers)
                            MainWorkspaceViewModel.ExecutionTimeMap.AddOrUpdate(scanController,
                                new JobStatistics(
                                    new ElementStatistics
                                    {
                                        Generation = executionStatus.Generation,
                                        ElementStatisticsMap = new Dictionary<JobElementHolder, ExecutionTimeState>
                                        {
                                            { jobElementHolder, executionStatus.ExecutionTimeState }
                                        },
                                        JobElementHolderList = jobElementHolder.JobElement.UseForDurationEstimation
                                            ? new List<JobElementHolder> { jobElementHolder }
                                            : [],
                                        TotalDuration = jobElementHolder.RepetitionCount
                                    }),
                                (_, prevState) => prevState.Update(executionStatus));

                            // The draw entry carries the element index, the status, its segments
                            // and the reference data. It is queued for a later manual draw with
                            // RenderType.All.
                            var manualDrawInformationHolder = new ManualDrawInformationHolder
                            {
                                FreeScanControllers = executionStatus.ScanControllers,
                                InformationHolder =
                                {
                                    Item1 = executionStatus.ElementIndex,
                                    Item2 = executionStatus,
                                    Item3 = executionStatus.LineSegments,
                                    Item4 = data,
                                    Item5 = RenderType.All
                                }
                            };

                            _manualDrawInformation.Add(manualDrawInformationHolder);

                            // The execution status is stored on the holder only after the
                            // statistics and the draw entry exist.
                            processingHolder.ExecutionStatus = executionStatus;
                        }), $"Error while rendering shapes of '{jobElement.PluginMetadata.ShortLabel}'.")
                );
            });
        }
        else
        {
            // Elements that are not markable are handled only when selected and custom-renderable.
            // Their areas are then rebuilt as polygons on the canvas.
            if (!sendToBack) return;
            if (jobElement is ICustomRenderableJobElement onWorkspace)
            {
                Dispatcher?.Invoke(() => RebuildCustomUIJobElements(e, processingHolder, onWorkspace));
            }
        }
    }

    /// <summary>
    /// Returns the largest Z-axis tracking error over every scan head that has a Z axis, using the
    /// tuning whose StorageNumber matches ActiveTuningIndex. A head without a matching tuning
    /// counts as 0. With errors of 0.2 and 0.5 the result is 0.5, and with no Z axes it is 0.
    /// </summary>
    private double GetTrackingError(IEnumerable<BaseScanController> scanControllers)
    {
        var maxTrackingError = 0d;

        // Null scan heads and heads without a Z axis are skipped.
        foreach (var axisState in from BaseScanController scanController in scanControllers
                 from scanHead in scanController.ScanHeads
                 where scanHead != null && scanHead.AxesStateMap.ContainsKey(Axes.Z)
                 select scanHead.AxesStateMap[Axes.Z])
        {
            // Get TrackingError from active tuning
            var activeTuning =
                axisState.Tunings.FirstOrDefault(x => x.StorageNumber == axisState.ActiveTuningIndex);

            var trackingError = activeTuning?.AxisParameter.TrackingError ?? 0;

            // The maximum starts at 0, so the result is never below 0.
            maxTrackingError = Math.Max(maxTrackingError, trackingError);
        }

        return maxTrackingError;
    }

    /// <summary>
    ///     Rebuilds custom JobElements which are rendered into the canvas.
    /// </summary>
    /// <param name="e">ProcessingStageFinishedEventArgs</param>
    /// <param name="processingHolder">ProcessingHolder</param>
    /// <param name="onWorkspace">ICustomRenderableJobElement</param>
    private void RebuildCustomUIJobElements(ProcessingStageFinishedEventArgs e, ProcessingHolder processingHolder,
        ICustomRenderableJobElement onWorkspace)
    {
        // The areas come in field units and are scaled to pixels per axis by the canvas size over
        // Field. With ActualWidth 800 and Field.x 100, one unit becomes 8 px.
        var scaleX = ActualWidth / Field.x;
        var scaleY = ActualHeight / Field.y;
        var configuration = e.ProcessMarkableConfiguration;
        var customJobElementList = onWorkspace.GetAOIs(processingHolder, configuration);

        foreach (var customJobElement in customJobElementList)
        {
            var polygon = CreateCustomUIJobElementPolygon(scaleX, scaleY, customJobElement);

            polygon.StrokeThickness = GuideLineThickness;
            // Each polygon is also added to _customUIJobElements, which lets Clear remove exactly
            // these children on the next pass.
            _customUIJobElements.Add(polygon);
            Children.Add(polygon);
        }
    }

    /// <summary>
    /// Builds a dashed rectangle for one tile, green when drawn and yellow when skipped, and stores
    /// it in _tileUiElements for PostRender to add to Children.
    /// </summary>
    private void DrawTileBounds(dmat4 tileTransformationMatrix, Cuboid tileBound, bool isSkipped)
    {
        // The tile matrix is inverted before its rotation and translation are read.
        var transformationMatrix = tileTransformationMatrix.Inverse;
        var size = tileBound.Size;
        // The off-diagonal terms are negated to turn the y-up field into the y-down canvas. The
        // offset places the rectangle's top-left corner: with m30 = 0, a width of 10000 and
        // _pixelToUm 100, x is _origin.x − 50.
        var matrix = new Matrix(transformationMatrix.m00, -transformationMatrix.m01, -transformationMatrix.m10,
            transformationMatrix.m11,
            _origin.x + (transformationMatrix.m30 - size.x * 0.5) / _pixelToUm,
            _origin.y - (transformationMatrix.m31 + size.y * 0.5) / _pixelToUm);

        // The stroke is divided by Zoom, so Zoom 4 gives 0.5.
        var rectangleStrokeThickness = 2d / Zoom;

        // Colors come from the theme resources when available, with yellow for skipped and green
        // for other tiles as the fallback.
        var color = TryFindResource(isSkipped ? "Obrotor.Colors.SkippedTileBorder" : "Obrotor.Colors.TileBorder") is Color col
            ? col
            : isSkipped
                ? Colors.Yellow
                : Colors.Green;

        var rectangle = new Rectangle
        {
            Width = size.x / _pixelToUm,
            Height = size.y / _pixelToUm,
            Stroke = new SolidColorBrush(color),
            StrokeThickness = rectangleStrokeThickness,
            StrokeDashArray = [5, 2],
            RenderTransform = new MatrixTransform(matrix)
        };

        // The rectangle is not added to Children here.
        _tileUiElements.Add(rectangle);
    }

    /// <summary>
    /// Scales the area's points to pixels and draws them with a dotted black outline at the area's
    /// opacity. The area's color fills it at a quarter of that opacity.
    /// </summary>
    private Polygon CreateCustomUIJobElementPolygon(double scaleX, double scaleY, CustomJobElementData area)
    {
        var lineBrush = new SolidColorBrush(Colors.Black)
        {
            Opacity = area.Opacity
        };

        // An area opacity of 0.8 gives an outline at 0.8 and a fill at 0.2.
        var fillBrush = new SolidColorBrush(area.Color)
        {
            Opacity = 0.25 * area.Opacity
        };

        var polygon = new Polygon
        {
            Points = new PointCollection(area.Points.Select(point => new Point(
                scaleX * point.x,
                scaleY * point.y)
            )),
            StrokeDashArray = [1, 2],
            SnapsToDevicePixels = true,
            Fill = fillBrush,
            StrokeThickness = GuideLineThickness,
            Stroke = lineBrush
        };

        return polygon;
    }

    #endregion
}
