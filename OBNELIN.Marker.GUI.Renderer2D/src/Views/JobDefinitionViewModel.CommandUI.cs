/*
 * Opens a property dialog for one metafile command picked in the job tree and feeds the user's
 * edits back into the job definition. Each edit is recorded as an undo memento and followed by a
 * workspace refresh. The handlers nested in ShowMetafileUI capture that call's command, view and
 * view model, so each opened dialog has its own handlers. Polyline views can also split the
 * polyline or insert a point, which moves commands into a new path. A GUID stored in
 * _lastUIRequestID ties each close callback to the most recent request.
 */
using System.ComponentModel;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Assets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        private void ShowMetafileUI(MetafileCommandViewModel metafileCommandViewModel)
        {
            var command = metafileCommandViewModel.Item.VectorGraphicElement;
            var uiTitle = $"{command.Label} {GUIResources.Propertiessmall}";
            // With actual coordinates on, points are shown through the holder's resulting model
            // matrix; otherwise identity keeps them in the element's own coordinates.
            var transformation = _showActualCoordinates
                                        ? metafileCommandViewModel.JobElementHolderViewModel.JobElementHolder.CalculateResultingModelMatrix()
                                        : dmat4.Identity;
            var scrollBarVisibility = ScrollBarVisibility.Auto;

            BaseVectorGraphicElementView ui = null;
            switch (command)
            {
                case SetPenMetafileCommand setPenCommand:
                    // The resolution map is built before the view exists. The view only receives
                    // each entry's second and third tuple items, under the same keys.
                    var penNumberResolutionMap = _penResolutionService.GeneratePenNumberResolutionMap(JobDefinition, metafileCommandViewModel.Item.JobElementHolder);
                    ui = (BaseVectorGraphicElementView)setPenCommand.ShowUI("Settings");
                    ((SetPenView)ui).DefaultPenNumber = ((BaseMarkableVectorGraphic)metafileCommandViewModel.Item.JobElementHolder.JobElement).PenNumber;

                    ((SetPenView)ui).PenNumberResolutionMap = penNumberResolutionMap.ToDictionary(x => x.Key, x => (x.Value.Item2, x.Value.Item3));
                    // The sub-dialog service gets this view as its caller, so the mass pen update
                    // dialog opened from EditPenClicked goes through it.
                    _subDialogService.Caller = ui;

                    ((SetPenView)ui).EditPenClicked = SetPenView_EditPenClicked;
                    break;
                case PolyLineMetafileCommand polyLineCommand:
                    var selectedIndices = new HashSet<int>();
                    // Selected items that are metafile commands contribute their point indices.
                    // The set collapses duplicates from several selections of the same point.
                    foreach (var x in _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().Select(x => x.PointIndex))
                        selectedIndices.Add(x);

                    // Remove any indices which lie outside of the polyline's actual point count.
                    var toBeRemoved = selectedIndices.ToList();
                    foreach (var pIdx in toBeRemoved)
                    {
                        if (pIdx >= polyLineCommand.Points.Count)
                            selectedIndices.Remove(pIdx);
                    }

                    ui = (BaseVectorGraphicElementView)polyLineCommand.ShowUI("Settings");
                    ui.PointTransformation = transformation;
                    ((PolyLineView)ui).SetSelectedRows(selectedIndices);
                    ((PolyLineView)ui).SelectedIndicesChanged += MetafileCommand_SelectedIndicesChanged;

                    // Forward user action to viewmodel
                    ((PolyLineView)ui).SplitPolyLine += i => OnPolyLineSplit(i);
                    ((PolyLineView)ui).InsertMove += (pointindex, point) => OnInsertPoint(pointindex, point);

                    // Only the polyline dialog turns off both scroll bars; every other command
                    // keeps Auto.
                    scrollBarVisibility = ScrollBarVisibility.Disabled;
                    break;
                case ArcToMetafileCommand arcCommand:
                    ui = (BaseVectorGraphicElementView)arcCommand.ShowUI("Settings");
                    break;
                case QuadraticCurveToMetafileCommand quadraticCommand:
                    ui = (BaseVectorGraphicElementView)quadraticCommand.ShowUI("Settings");
                    break;
                case CubicCurveToMetafileCommand cubicCommand:
                    ui = (BaseVectorGraphicElementView)cubicCommand.ShowUI("Settings");
                    break;
                case EllipseToMetafileCommand ellipseCommand:
                    ui = (BaseVectorGraphicElementView)ellipseCommand.ShowUI("Settings");
                    break;
                case LaserOnMetafileCommand laserCommand:
                    ui = (BaseVectorGraphicElementView)laserCommand.ShowUI("Settings");
                    break;
            }

            // Command types without a case here get no dialog and no handlers.
            if (ui == null) return;

            ui.PointTransformation = transformation;
            ui.HasUserEditJobsPermission = true;
            // The start point shown in the dialog is the first item of the command's segment end
            // point pair.
            ui.StartPoint = command.SegmentEndPointPair.Item1;
            Grid.SetIsSharedSizeScope(ui, true);
            ui.CommandChanged += MetafileCommand_CommandChanged;

            // A new ID per request lets OnDialogClosed ignore close results from dialogs opened
            // earlier.
            _lastUIRequestID = Guid.NewGuid();

            var dialogParams = new DialogParameters
            {
                { "ID", _lastUIRequestID },
                { "InternalTitle", uiTitle },
                { "ConfirmationType", ConfirmationType.OkOnly },
                { "Actions", new List<ConfirmationAction>() },
                { "Content", ui },
                { "VerticalScrollBarVisibility", scrollBarVisibility },
                { "HorizontalScrollBarVisibility", scrollBarVisibility }
            };

            // The dialog is shown without blocking; cleanup happens in OnDialogClosed when it
            // closes.
            DialogService.Show("ShowUIRequest", dialogParams, OnDialogClosed);


        void SetPenView_EditPenClicked()
        {
            // Reopens the mass pen update UI through the sub-dialog service whose caller is the
            // SetPen view.
            ShowMassUpdatePensUI(_subDialogService, false);
        }

        void MetafileCommand_CommandChanged(bool doRerender)
        {
            // Rendering stays suspended while the command, labels and undo entry are updated, and
            // is resumed after the memento is added.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // The property memento is created before ShowUICallback is given the view, so it is
            // built from the command as it was before this edit.
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>() { CreateMetafileCommandPropertyMemento(metafileCommandViewModel.Item) };
            var commandView = (BaseMetafileCommandView)ui;
            switch (command)
            {
                case PolyLineMetafileCommand polyLineMetafileCommand:
                    polyLineMetafileCommand.ShowUICallback(commandView);
                    metafileCommandViewModel.Label = metafileCommandViewModel.DoGetLabel();
                    break;
                case SetPenMetafileCommand setPenMetafileCommand:
                    setPenMetafileCommand.ShowUICallback(commandView);
                    OnCurrentSharedPenSetRefreshing();
                    break;
                case ArcToMetafileCommand arcToMetafileCommand:
                    arcToMetafileCommand.ShowUICallback(commandView);
                    break;
                case QuadraticCurveToMetafileCommand quadraticCurveToMetafileCommand:
                    quadraticCurveToMetafileCommand.ShowUICallback(commandView);
                    break;
                case CubicCurveToMetafileCommand cubicCurveToMetafileCommand:
                    cubicCurveToMetafileCommand.ShowUICallback(commandView);
                    break;
                case EllipseToMetafileCommand ellipseToMetafileCommand:
                    ellipseToMetafileCommand.ShowUICallback(commandView);
                    break;
                case LaserOnMetafileCommand laserOnMetafileCommand:
                    laserOnMetafileCommand.ShowUICallback(commandView);
                    break;
            }

            // Marking the graphic dirty and rebuilding the parent path's label follow every
            // change, whatever the command type.
            metafileCommandViewModel.MarkableVectorGraphic.IsDirty = true;
            ((PathViewModel)metafileCommandViewModel.Parent).RefreshLabel();

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "command change");

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

            // A workspace refresh is published only when the view asks for a rerender.
            if (doRerender)
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

            // A non-zero first tuple item means the mass pen update UI is open, so it is shown
            // again to reflect the changed command.
            if (_isShowingMassUpdatePensUI.Item1 != 0)
            {
                ShowMassUpdatePensUI(_subDialogService, false);
            }

            // _isShowingUI is cleared only while the properties-changed event is published, so its
            // handlers see it as false. The previous value is then restored.
            var isShowingUI = _isShowingUI;
            _isShowingUI = false;
            _eventAggregator.GetEvent<MetafileCommandPropertiesChangedEvent>().Publish();
            _isShowingUI = isShowingUI;
        }

        void OnDialogClosed(IDialogResult x)
        {
            // Results from a dialog older than the last request are ignored, so the this's UI
            // flags and handlers are left alone.
            if (x.Parameters.TryGetValue<Guid>("ID", out var id) == false || id != _lastUIRequestID)
                return;

            // The polyline view's handlers are detached on close; other command views had only
            // CommandChanged attached.
            if (command is PolyLineMetafileCommand)
            {
                if (ui != null)
                {
                    PolyLineView polyLineView = (PolyLineView)ui;
                    polyLineView.SelectedIndicesChanged -= MetafileCommand_SelectedIndicesChanged;
                    polyLineView.SplitPolyLine -= OnPolyLineSplit;
                }
            }

            _isShowingUI = false;
            // Closing resets both UI flags, including the mass pen update state checked in
            // CommandChanged.
            _isShowingMassUpdatePensUI = (0, null);
        }

        // Moves every point from splitIndex on into a new polyline and records the original's
        // property memento into the caller's list first.
        PolyLineMetafileCommand DoSplit(int splitIndex, IList<IMemento<JobDefinition>> mementos)
        {
            var newPolyLine = new PolyLineMetafileCommand();
            var polyLine = (PolyLineMetafileCommand)command;

            mementos.Add(CreateMetafileCommandPropertyMemento(metafileCommandViewModel.Item));

            // The count is read once because the loop shrinks the list. Each pass takes the
            // element now at splitIndex. With 5 points and splitIndex 2, three passes move
            // original points 2, 3 and 4, and points 0 and 1 stay.
            int pointCount = polyLine.Points.Count;
            for (int i = splitIndex; i < pointCount; i++)
            {
                newPolyLine.AddPoint(polyLine.Points[splitIndex]);
                polyLine.Points.RemoveAt(splitIndex);
            }

            return newPolyLine;
        }

        // The split-off polyline is inserted right after the current command in the same path. The
        // property change and the insertion form one compound undo step.
        void OnPolyLineSplit(int splitIndex)
        {
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            var newPolyLine = DoSplit(splitIndex, mementos);

            PathViewModel parentPath = (PathViewModel)metafileCommandViewModel.Parent;
            int newPathIndex = parentPath.MetafileCommands.IndexOf(metafileCommandViewModel) + 1;
            var newMetafileCommandViewModel = DoInsertMetafileCommand(parentPath, newPathIndex, newPolyLine, false);
            mementos.Add(CreateAddMetafileCommandMemento(newMetafileCommandViewModel, newPathIndex, true));

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "split polyline");

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        // Creates a new path right after the current one in its layer. The points from index on,
        // and every command after the current one, are moved into it. All of this is recorded as
        // one undo step.
        void OnInsertPoint(int index, dvec3 location)
        {
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            PathViewModel parentPath = (PathViewModel)metafileCommandViewModel.Parent;
            LayerViewModel parentLayer = (LayerViewModel)parentPath.Parent;

            int newPathIndex = parentLayer.Paths.IndexOf(parentPath) + 1;
            var newPath = DoAddPath(parentLayer, newPathIndex, location);
            mementos.Add(CreateAddPathMemento(newPath, newPathIndex, true));

            var newTopPolyLine = DoSplit(index, mementos);
            var newTopMetafileCommandViewModel = DoInsertMetafileCommand(newPath, 0, newTopPolyLine, false);
            mementos.Add(CreateAddMetafileCommandMemento(newTopMetafileCommandViewModel, 0, true));

            // Computed after the split so it indexes the commands that follow the current one in
            // the old path.
            int bottomPolyLineIndex = parentPath.MetafileCommands.IndexOf(metafileCommandViewModel) + 1;

            int moveCount = parentPath.MetafileCommands.Count - bottomPolyLineIndex;

            // The source index is not advanced, so each pass takes the command that now sits right
            // after the current one. For commands [A, P, B, C] with P current, B and C go to
            // positions 1 and 2 of the new path, after the split-off polyline at 0.
            for (int i = 0; i < moveCount; i++)
            {
                DoMoveMetafileCommand(parentPath, bottomPolyLineIndex, newPath, i + 1, mementos);
            }

            metafileCommandViewModel.Label = metafileCommandViewModel.DoGetLabel();

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "delete point without closing");

            // Selection moves to the first point of the polyline now heading the new path.
            DoSelectItems(new HashSet<BaseSelectedJobItem>()
            {
                new SelectedMetafileCommand()
                {
                    JobElementHolder = parentPath.JobElementHolderViewModel.JobElementHolder,
                    VectorGraphicElement = newTopPolyLine,
                    PointIndex = 0,
                },
            });

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        void MetafileCommand_SelectedIndicesChanged(HashSet<int> indices)
        {
            // Every currently selected job item is paired with the same index set from the
            // polyline view.
            OnJobSelectedItemsChanged(SelectedJobItems.Select(x => (x, indices)).ToList(), true, false, false, true);
        }
    
        }
    }
}
