/*
 * Handles selection, grouping, lock and visibility updates, and mouse dragging of job element
 * panels on the 2D canvas, and writes finished drags back to the job holders as undoable
 * translations. EnableDrag hooks the drag handlers onto a panel. DragMouseDown records where the
 * drag started and captures the mouse. DragMouseUp releases the capture and, if the pointer moved,
 * calls UpdateHolderTransformation. That method turns the panel's render-transform offset into
 * field units, records TranslateMemento entries and translates the holders. The methods share
 * state through _jobElementMap (panel to holder), _jobElementGroupHolder, _editJobElementHolder
 * and the _dragStart fields.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.InternalPlugin.JobElements;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Unity;
using Point = System.Windows.Point;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

// ReSharper disable once InconsistentNaming
internal partial class Workspace2DCanvas : BaseWorkspaceCanvas, IDisposable
{
    /// <summary>
    /// Turns each child of a group panel back into a standalone, draggable panel on the canvas. The
    /// children are copied into a list before Ungroup, so the loop that re-adds them does not
    /// enumerate the group's own Children.
    /// </summary>
    private void UngroupJobElements(JobElementGroupPanel group)
    {
        // A null or empty group changes nothing, and _jobElementGroupHolder is left as it is.
        if (group == null || group.Children.Count == 0) return;
        var groupedElements = new List<JobElementPanel>();
        foreach (JobElementPanel groupedElement in group.Children)
        {
            groupedElements.Add(groupedElement);
            EnableDrag(groupedElement);
            groupedElement.IsGrouped = false;
        }

        group.Ungroup();
        Children.Remove(group);

        foreach (var groupedElement in groupedElements)
        {
            // A panel with no _jobElementMap entry is skipped, so it gets no new context menu and
            // is not put back on the canvas.
            if (!_jobElementMap.TryGetValue(groupedElement, out var mappedJobElement)) continue;
            groupedElement.ContextMenu = BuildContextMenu(mappedJobElement.JobElementHolder, groupedElement);
            groupedElement.Cursor = _jobElementCursor;
            Children.Add(groupedElement);
        }

        // Clearing this keeps UpdateHolderTransformation from treating a later selection as the
        // dissolved group.
        _jobElementGroupHolder = null;
    }

    private void RemoveFromParent(UIElement element)
    {
        ((Panel)((FrameworkElement)element).Parent)?.Children.Remove(element);
    }

    /// <summary>
    /// Rebuilds the selection from a clicked panel or group panel. Locked primitives are dropped,
    /// and each remaining one is lifted to its outermost MarkableGroup holder through
    /// GetGroupOrJobElement. The HashSet makes several panels of one group add a single entry. With
    /// keepList set, entries are appended to the existing selection instead of replacing it.
    /// </summary>
    private void UpdateSelectedItems(Panel panel, bool keepList = false)
    {
        // Captured before the selection is cleared, so the check at the end can tell whether the
        // first selected holder changed.
        var activeMain = MainWorkspaceViewModel.SelectedItems.Any()
            ? MainWorkspaceViewModel.SelectedItems[0]
            : null;

        var jobEntements = new List<JobElementPanel>();

        switch (panel)
        {
            case JobElementPanel jobElementPanel:
                jobEntements.Add(GetMainPrimitive(jobElementPanel));
                break;
            case JobElementGroupPanel jobElementGroup:
            {
                foreach (var groupItem in jobElementGroup.Children)
                {
                    jobEntements.Add(GetMainPrimitive(groupItem as JobElementPanel));
                }
                break;
            }
        }

        if(!keepList) MainWorkspaceViewModel.SelectedItems.Clear();

        // The loop runs backwards so that RemoveAt does not shift indices it has not visited yet.
        for (var i = jobEntements.Count; --i >= 0;)
        {
            var vmLocked = GetLocked(jobEntements[i]);
            if(vmLocked) jobEntements.RemoveAt(i);
        }

        var jobElementHolders = new HashSet<JobElementHolder>();
        foreach (var jobElement in jobEntements)
        {

            // For a primitive that is not itself a map key, the entry whose panel has that
            // primitive among its Children supplies the holder.
            if (!_jobElementMap.ContainsKey(jobElement))
            {
                var groupPair = _jobElementMap.Where(item => item.Key.GetType() == typeof(JobElementPanel) &&
                                                             item.Key.Children.Contains(jobElement)).FirstOrDefault();
                if(groupPair.Value != null) jobElementHolders.Add(GetGroupOrJobElement(groupPair.Value.JobElementHolder));
                continue;
            }

            if (_jobElementMap.TryGetValue(jobElement, out var processingHolder))
            {
                jobElementHolders.Add(GetGroupOrJobElement(processingHolder.JobElementHolder));
            }
        }

        foreach (var jobElementHolder in jobElementHolders)
        {
            MainWorkspaceViewModel.SelectedItems.Add(new SelectedJobElementHolder()
            {
                JobElementHolder = jobElementHolder, VectorGraphicElement = jobElementHolder
            });
        }

        var activeMainHolder = activeMain?.JobElementHolder;
        var selectedHolder = MainWorkspaceViewModel.SelectedItems.FirstOrDefault()?.JobElementHolder;
        // When the first selected holder differs from before, the edited holder is reset.
        if(activeMainHolder != selectedHolder) _editJobElementHolder = null;
    }

    /// <summary>
    /// Walks every ancestor and keeps the last MarkableGroup it meets, which is the outermost one.
    /// Example: E in group G1, G1 in group G2, G2 under a non-group root R; item becomes G1, then
    /// G2, and R is ignored. The result is G2's SourceJobElementHolder when that is set, otherwise
    /// G2.
    /// </summary>
    private JobElementHolder GetGroupOrJobElement(JobElementHolder holder)
    {
        var item = holder;
        var parent = holder.Parent;
        while (parent != null)
        {
            if (parent.JobElement is MarkableGroup) item = parent;
            parent = parent.Parent;
        }

        return item.SourceJobElementHolder ?? item;
    }

    /// <summary>
    /// Collects the holders to act on for the current selection. Anything locked, directly or
    /// through an ancestor, is skipped. With wholeGroup set, each holder is lifted to its outermost
    /// group. CrawlSelectedHolders expands every unique start holder, and Distinct removes overlaps
    /// between crawls. With no view model the result is empty and containedGroup is false.
    /// </summary>
    private List<JobElementHolder> GetSelectedJobElementsOrChildren(bool wholeGroup, out bool containedGroup)
    {
        var containsGroup = false;

        var jobElementHolders = new List<JobElementHolder>();
        var uniqueJobElements = new HashSet<JobElementHolder>();

        if (MainWorkspaceViewModel == null)
        {
            containedGroup = containsGroup;
            return jobElementHolders;
        }


        foreach (var selectedItem in MainWorkspaceViewModel.SelectedItems)
        {
            var holder = GetSelectedJobElementHolder(selectedItem);
            var (_, vmLocked) = GetVisibleLocked(holder);
            if (vmLocked) continue;
            uniqueJobElements.Add(wholeGroup ? GetGroupOrJobElement(holder) : holder);
        }


        foreach (var handledPrimitive in uniqueJobElements)
        {
            // containsGroup is accumulated, so it reports whether any crawled holder contained a
            // group.
            CrawlSelectedHolders(jobElementHolders, handledPrimitive, out var crawledGroup);
            containsGroup |= crawledGroup;
        }

        containedGroup = containsGroup;
        return jobElementHolders.Distinct().ToList();
    }

    private JobElementHolder GetSelectedJobElementHolder(BaseSelectedJobItem selectedItem)
    {
        return selectedItem.JobElementHolder;
    }

    /// <summary>
    /// The temporary group panel is dissolved first, then lock and visibility flags are copied onto
    /// each mapped element. An element that becomes visible sets rerender, which leads to a full
    /// RenderAsync. Elements that are only hidden get their UiElement set to Hidden, followed by a
    /// cheaper RedrawSKElement.
    /// </summary>
    public async void UpdateVisibility(JobElementHolderViewModel jobElementHolderViewModel)
    {
        var rerender = false;
        UngroupJobElements(_jobElementGroup);

        UpdateVisibilityForViewModel(jobElementHolderViewModel,data: dm =>
        {
            if(dm.ViewModelElement == null || dm.MappedElement == null) return;

            var (_, locked) = GetVisibleLocked(dm.JobElementHolderViewModel);
            dm.ViewModelElement.IsLocked = locked;

            var visible = dm.JobElementHolderViewModel.IsVisible;

            // A child of a MarkableGroup is shown only if its parent element is visible as well.
            if (dm.ViewModelElement.Holder.Parent is
                { JobElement: InternalPlugin.JobElements.MarkableGroup })
                if (dm.ViewModelElement.Parent != null)
                    visible &= dm.ViewModelElement.Parent.IsVisible;

            // Elements whose visibility did not change return here, so they cannot force a
            // re-render.
            if (dm.ViewModelElement.IsVisible == visible) return;

            dm.ViewModelElement.IsVisible = visible;

            if (visible) rerender = true;
            else
            {
                dm.MappedElement.UiElement.Visibility = Visibility.Hidden;
            }
        });

        if (rerender) await RenderAsync(false, _editJobElementHolder);
        else RedrawSKElement();
    }

    /// <summary>
    /// A holder with no view model counts as visible and unlocked.
    /// </summary>
    private (bool, bool) GetVisibleLocked(JobElementHolder jobElementHolder)
    {
        var viewModel = GetJobElementHolderViewModel(jobElementHolder);
        if (viewModel == null) return (true, false);

        return GetVisibleLocked(viewModel);
    }

    /// <summary>
    /// Folds the flags up the whole parent chain. The result is visible only if the element and all
    /// its ancestors are visible, and locked if the element or any ancestor is locked. Example: a
    /// visible, unlocked element under a locked parent under a hidden grandparent gives (false,
    /// true).
    /// </summary>
    private (bool, bool) GetVisibleLocked(JobElementHolderViewModel jobElementHolderViewModel)
    {
        var visible = jobElementHolderViewModel.IsVisible;
        var locked = jobElementHolderViewModel.IsLocked;

        var parent = jobElementHolderViewModel.Parent;
        while (parent != null)
        {
            visible &= parent.IsVisible;
            locked |= parent.IsLocked;
            parent = parent.Parent;
        }

        return (visible, locked);
    }

    /// <summary>
    /// Copies the lock flags and collects the affected holders. Every mapped panel for those
    /// holders is then removed and disposed, so the following RenderAsync builds them again.
    /// </summary>
    public async void UpdateLocked(JobElementHolderViewModel jobElementHolderViewModel)
    {
        var holders = new List<JobElementHolder>();
        UpdateVisibilityForViewModel(jobElementHolderViewModel,
            data: dm =>
            {
                if(dm.ViewModelElement == null) return;
                dm.ViewModelElement.IsLocked = dm.JobElementHolderViewModel.IsLocked;
                
                holders.Add(GetJobElementHolder(dm.ViewModelElement.Holder));
            });

        // The loop runs over a ToList snapshot, so entries can be removed from _jobElementMap
        // while iterating.
        foreach (var item in _jobElementMap.ToList())
        {
            if (!holders.Contains(item.Value.JobElementHolder)) continue;
            _jobElementMap.TryRemove(item.Key, out _);
            item.Key.Dispose();
        }
        await RenderAsync(false, _editJobElementHolder);
    }

    /// <summary>
    /// The DraggingEnabled guard stops the handlers from being subscribed twice, which would run
    /// each drag handler twice per mouse event.
    /// </summary>
    private void EnableDrag(BaseJobElementPanel uiElement)
    {
        if (uiElement.DraggingEnabled) return;
        uiElement.MouseDown += DragMouseDown;
        uiElement.MouseMove += DragMouseMove;
        uiElement.MouseUp += DragMouseUp;
        uiElement.DraggingEnabled = true;
    }

    private void DisableDrag(BaseJobElementPanel uiElement)
    {
        uiElement.MouseDown -= DragMouseDown;
        uiElement.MouseMove -= DragMouseMove;
        uiElement.MouseUp -= DragMouseUp;
        uiElement.DraggingEnabled = false;
    }

    /// <summary>
    /// A drag starts only on a left-button press outside edit and select-zoom mode, with
    /// manipulation enabled, and only on the currently selected UI element. A double-click opens
    /// the item properties instead of dragging.
    /// </summary>
    private void DragMouseDown(object senderMouseDown, MouseButtonEventArgs args)
    {
        if (args.ChangedButton != MouseButton.Left || EditMode || _selectZoom || !EnableManipulation) return;
        var draggableUiElement = (FrameworkElement)senderMouseDown;
        if (args.ClickCount == 2)
        {
            _selectStart = _selectEnd = null;
            MainWorkspaceViewModel.ShowItemProperties(true);
            return;
        }

        if (draggableUiElement != GetSelectedUiElement()) return;

        _snapOffset = dvec2.Zero;


        // The adorners are muted for the duration of the drag and unmuted in DragMouseUp.
        WorkspaceAdorner.Mute = true;
        if (_adorner != null) _adorner.Mute = true;

        // Maps the press point through the inverse of the linear part of the render transform (M11
        // to M22), ignoring its offset. Example: with a transform that only scales X by 2, the
        // inverse has M11 = 0.5, so the point (10, 4) becomes (5, 4).
        var inverseMatrix = draggableUiElement.RenderTransform.Value;
        inverseMatrix.Invert();
        var pTransformed = args.GetPosition(draggableUiElement);
        _dragStartTransformed = new Point(
            pTransformed.X * inverseMatrix.M11 + pTransformed.Y * inverseMatrix.M12,
            pTransformed.X * inverseMatrix.M21 + pTransformed.Y * inverseMatrix.M22);

        _dragStart = args.GetPosition(this);
        // Capturing the mouse keeps the move and up events coming to this element even after the
        // cursor leaves it.
        draggableUiElement.CaptureMouse();

        // _clonesToDrag collects the other non-editable panels mapped to the same holder, so they
        // can follow the dragged panel. For a group, panels inside the group are left out because
        // they move with the group panel itself.
        _clonesToDrag = null;

        if (draggableUiElement is JobElementPanel jobElementPanel)
        {
            if (_jobElementMap.TryGetValue(jobElementPanel, out var processingHolder))
                _clonesToDrag = _jobElementMap
                    .Where(x =>
                        processingHolder.JobElementHolder == x.Value.JobElementHolder &&
                        !x.Value.IsEditable)
                    .Select(x => x.Key).ToHashSet<UIElement>();
        }

        if (draggableUiElement is JobElementGroupPanel group)
        {
            _clonesToDrag = new HashSet<UIElement>();
            var groupedPanels = group.Children.OfType<JobElementPanel>().ToHashSet();
            foreach (var grouped in groupedPanels)
                if (_jobElementMap.TryGetValue(grouped, out var processingHolder))
                    _clonesToDrag.UnionWith(_jobElementMap
                        .Where(x =>
                            processingHolder.JobElementHolder == x.Value.JobElementHolder &&
                            !x.Value.IsEditable && !groupedPanels.Contains(x.Key))
                        .Select(x => x.Key));
        }
    }

    private void DragMouseUp(object senderMouseUp, MouseButtonEventArgs args)
    {
        // Guide-line dragging is finished first, before the button and drag-state checks.
        if (_movingGuideLine != null) OnLeftButtonUpGuideLine(senderMouseUp, args);
        if (args.ChangedButton != MouseButton.Left || _dragStart == null || !EnableManipulation) return;

        if (_adorner != null) _adorner.Mute = false;

        Panel jobElement = (Panel)senderMouseUp;
        if (jobElement is JobElementPanel { IsEditMode: true }) return;

        // Capture is released on the group panel and on each of its children.
        var transformedList = new List<FrameworkElement> { jobElement };
        if (jobElement is JobElementGroupPanel jobElementGroup)
            foreach (var childItem in jobElementGroup.Children)
                transformedList.Add(childItem as FrameworkElement);

        foreach (var transformation in transformedList)
        {
            transformation.ReleaseMouseCapture();
        }

        var jobElementOrigin = args.GetPosition(this);
        _dragStartTransformed = null;
        _dragMove = null;

        // A release at the press position counts as a click: no transformation and no memento are
        // made, and only the adorner state is restored.
        if (_dragStart.Value == jobElementOrigin)
        {
            _adorner?.InvalidateVisual();
            WorkspaceAdorner.Mute = false;
            _dragStart = null;
            return;
        }

        // The holder is updated before UpdateTransformation and RefreshWorkspace, so both of them
        // see the new position.
        UpdateHolderTransformation(jobElement);
        MainWorkspaceViewModel.UpdateTransformation();
        _dragStart = null;
        MainWorkspaceViewModel.RefreshWorkspace();
    }

    /// <summary>
    /// A single panel is handed to TransformJobElementPanel. For a group panel whose only selected
    /// holder is the temporary group holder, TransformJobElementGroupPanel records one memento.
    /// Otherwise each selected ancestor of the grouped panels is translated once, and all the moves
    /// go into one compound memento for a single undo step.
    /// </summary>
    private void UpdateHolderTransformation(Panel panel)
    {
        switch (panel)
        {
            case JobElementPanel jobElementPanel:
                TransformJobElementPanel(jobElementPanel);
                break;

            case JobElementGroupPanel jobElementGroup:
            {
                var selectedHolders = MainWorkspaceViewModel.SelectedItems
                    .OfType<SelectedJobElementHolder>()
                    .Select(x => x.JobElementHolder)
                    .ToList();

                if (selectedHolders.Count == 1 && selectedHolders[0] == _jobElementGroupHolder)
                {
                    TransformJobElementGroupPanel(jobElementGroup);
                    break;
                }

                // The drag is the render-transform offset minus OffsetInitial, scaled from pixels
                // to field units, with Y negated. Example: Width 800, field x 100, OffsetX 200,
                // initial 40 gives (200 − 40) / 800 × 100 = 20. Height 600, field y 100, OffsetY
                // 60, initial 0 gives −10.
                var oglTranslationMatrix = jobElementGroup.RenderTransform.Value;
                var dragVectorTransformed =
                    new dvec2(oglTranslationMatrix.OffsetX / Width * _unifiedFieldSize.x,
                        -(oglTranslationMatrix.OffsetY / Height) * _unifiedFieldSize.y);
                var dragStartTransformed =
                    new dvec2(jobElementGroup.OffsetInitial.x / Width * _unifiedFieldSize.x,
                        -(jobElementGroup.OffsetInitial.y / Height) * _unifiedFieldSize.y);
                var jobElementDragVector = new dvec4(dragVectorTransformed - dragStartTransformed, 0, 1);

                var translationMementos = new List<IMemento<JobDefinition>>();
                var description = $"move ({jobElementGroup.Children.Count})";
                var handledHolders = new HashSet<JobElementHolder>();

                foreach (JobElementPanel jobElement in jobElementGroup.Children)
                {
                    if (!_jobElementMap.TryGetValue(jobElement, out var jobElementContainer)) continue;
                    var holder = GetJobElementHolder(jobElementContainer.JobElementHolder);

                    var groupParent = holder;
                    // Climbs from the element's holder to the first holder (itself included) that
                    // is in the selection. handledHolders makes each such holder move only once,
                    // even when several panels belong to it. When no holder is found, groupParent
                    // is null: the memento gets a null holder, no Translate runs, and null is
                    // recorded as handled.
                    while (groupParent != null && !selectedHolders.Contains(groupParent))
                        groupParent = groupParent.Parent;
                    if (handledHolders.Contains(groupParent))
                        continue;

                    var baseTransformation = dvec3.Zero;
                    var parentDragVector = jobElementDragVector;
                    if (groupParent != null)
                    {
                        // Each handled ancestor converts its own copy of the shared drag vector.
                        parentDragVector = InvertParentTransformation(jobElementDragVector, groupParent);
                        baseTransformation = dvec3.Zero;
                    }

                    var deltaTransformation = parentDragVector.xyz - baseTransformation;
                    var translateMemento = MainWorkspaceViewModel.Container.Resolve<TranslateMemento>();
                    translateMemento.JobElementHolder = groupParent;
                    translateMemento.Translation = deltaTransformation;
                    translationMementos.Add(translateMemento);

                    groupParent?.Translate(deltaTransformation);
                    handledHolders.Add(groupParent);
                }

                // All the per-holder mementos are stored together, with the number of child panels
                // in the description.
                MainWorkspaceViewModel.MementoService.AddCompoundMemento(MainWorkspaceViewModel.UndoRedoManager, translationMementos, description);
                break;
            }
            default: return;
        }
    }

    /// <summary>
    /// Runs only when the sole selected holder equals _jobElementGroupHolder. The pixel drag is
    /// lifted to 3D through _projection with Utils.To3D, then converted by
    /// InvertParentTransformation. The holder's configured Offset, if it has one, is subtracted to
    /// get the delta. The memento is added before Translate applies that same delta.
    /// </summary>
    private void TransformJobElementGroupPanel(JobElementGroupPanel group)
    {
        var oglTranslationMatrix = group.RenderTransform.Value;
        var dragVectorTransformed = new dvec2(oglTranslationMatrix.OffsetX / Width * _unifiedFieldSize.x,-(oglTranslationMatrix.OffsetY / Height) * _unifiedFieldSize.y);
        var dragStartTransformed = new dvec2(group.OffsetInitial.x / Width * _unifiedFieldSize.x,-(group.OffsetInitial.y / Height) * _unifiedFieldSize.y);
        var jobElementDragVector = new dvec4(Utils.To3D(dragVectorTransformed - dragStartTransformed, _projection),1);
        jobElementDragVector = InvertParentTransformation(jobElementDragVector, _jobElementGroupHolder);

        var baseTransformation = dvec3.Zero;
        if (_jobElementGroupHolder?.JobElement is ITransformable transformable)
            baseTransformation += transformable.MarkableConfiguration.Offset;

        var jobElementDeltaTranslation = jobElementDragVector.xyz - baseTransformation;
       
        var translateMemento = MainWorkspaceViewModel.Container.Resolve<TranslateMemento>();
        translateMemento.JobElementHolder = _jobElementGroupHolder;
        translateMemento.Translation = jobElementDeltaTranslation.xyz;
        translateMemento.Description = $"translation ({_jobElementGroupHolder.JobElement.PluginMetadata.ShortLabel})";
        MainWorkspaceViewModel.MementoService.AddMemento(MainWorkspaceViewModel.UndoRedoManager, translateMemento);
        _jobElementGroupHolder.Translate(jobElementDeltaTranslation.xyz);
    }
}
