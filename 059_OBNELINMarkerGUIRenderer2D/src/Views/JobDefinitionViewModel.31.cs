using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using GlmSharp;

using GongSolutions.Wpf.DragDrop;

using Prism.Mvvm;
using Prism.Services.Dialogs;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        private sealed class PathUIContext
        {
            /// <summary>
            /// The owner view model; its memento service, event aggregator and UI flags are shared
            /// by every dialog context it creates.
            /// </summary>
            public JobDefinitionViewModel owner;
            public PathViewModel pathViewModel;
            public VectorGraphicPath path;
            public FillingView fillingView;
            public AddPathView ui;

            internal void OnFillingsApplied()
            {
                // The memento is captured before the fillings are cleared, so undo restores the
                // previous set.
                var memento = owner.CreatePathFillingMemento(pathViewModel.Item);

                path.FillingManager.ClearAllFillings();
                foreach (var fillingProfileViewModel in fillingView.Fillings)
                    path.FillingManager.AddFilling(fillingProfileViewModel.Profile);

                pathViewModel.MarkableVectorGraphic.IsDirty = true;
                pathViewModel.RefreshLabel();

                owner._mementoService.AddMemento(owner.UndoRedoManager, memento);

                owner._eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            }

            internal void OnCommandChanged(bool doRerender)
            {
                owner._eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

                // Recorded before location and sequences change, so this state is what undo
                // returns to.
                owner._mementoService.AddMemento(owner.UndoRedoManager, owner.CreatePathPropertyMemento(pathViewModel.Item, false));

                path.Location = ui.Location;

                path.ExecutionSequences.Clear();
                foreach (var executionSequenceViewModel in ui.ExecutionSequences)
                {
                    var executionSequence = new ExecutionSequence()
                    {
                        OutlinePenNumber = executionSequenceViewModel.OutlinePenNumber,
                        FillingPenNumber = executionSequenceViewModel.FillingPenNumber,
                    };
                    path.ExecutionSequences.Add(executionSequence);
                }

                pathViewModel.MarkableVectorGraphic.IsDirty = true;
                pathViewModel.RefreshLabel();

                // The length is shown in machine coordinates only when actual coordinates are
                // enabled. Otherwise the path's own coordinates are used.
                var modelMatrix = owner._showActualCoordinates
                    ? pathViewModel.JobElementHolderViewModel.JobElementHolder.MarkableConfiguration.ModelMatrix
                    : dmat4.Identity;
                ui.Length = path.GetTransformedLength(modelMatrix);

                owner._eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

                if (doRerender)
                    owner._eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

                // A non-zero first item means the mass-update pens dialog is open. It is re-shown
                // so it reflects the changed pens.
                if (owner._isShowingMassUpdatePensUI.Item1 != 0)
                {
                    owner.ShowMassUpdatePensUI(owner._subDialogService, false);
                }

                // _isShowingUI is cleared only while the event is published, so subscribers see it
                // as false. It is then restored to its previous value.
                var isShowingUI = owner._isShowingUI;
                owner._isShowingUI = false;
                owner._eventAggregator.GetEvent<MetafileCommandPropertiesChangedEvent>().Publish();
                owner._isShowingUI = isShowingUI;
            }

            internal void OnMassUpdatePensRequested()
            {
                owner.ShowMassUpdatePensUI(owner._subDialogService, false);
            }

            internal void OnDialogClosed(IDialogResult x)
            {
                foreach (var executionSequenceViewModel in ui.ExecutionSequences)
                    executionSequenceViewModel.PropertyChanged -= OnExecutionSequencePropertyChanged;

                // Results from a dialog older than the last request are ignored, so the owner's UI
                // flags are not reset by a dialog that has already been replaced. The
                // execution-sequence handlers above are detached before this check, so they are
                // removed in either case.
                if (x.Parameters.TryGetValue<Guid>("ID", out var id) == false || id != owner._lastUIRequestID)
                    return;

                fillingView.HasFillingsChanged -= OnHasFillingsChanged;

                owner._isShowingUI = false;
                owner._isShowingMassUpdatePensUI = (0, null);
            }

            internal void OnExecutionSequencePropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
            {
                switch (propertyChangedEventArgs.PropertyName)
                {
                    // Only pen number changes count as a command change. Other property changes on
                    // a row are ignored.
                    case nameof(ExecutionSequenceViewModel.OutlinePenNumber):
                    case nameof(ExecutionSequenceViewModel.FillingPenNumber):
                        ui.CommandChanged.Invoke(true);
                        break;
                }
            }

            internal void OnHasFillingsChanged(bool hasFilling)
            {
                ui.HasFilling = hasFilling;
            }
        }

        private sealed class MetafileCommandUIContext
        {
            public JobDefinitionViewModel owner;
            public MetafileCommandViewModel metafileCommandViewModel;
            public BaseMetafileCommand command;
            public BaseVectorGraphicElementView ui;

            internal void OnMassUpdatePensRequested()
            {
                owner.ShowMassUpdatePensUI(owner._subDialogService, false);
            }

            internal void OnCommandChanged(bool doRerender)
            {
                owner._eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

                // The memento is captured before the dialog values are written back into the
                // command.
                IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>() { owner.CreateMetafileCommandPropertyMemento(metafileCommandViewModel.Item) };
                // Every metafile command dialog is expected to be a BaseMetafileCommandView; any
                // other view makes this cast throw.
                var commandView = (BaseMetafileCommandView)ui;
                switch (command)
                {
                    case PolyLineMetafileCommand polyLineMetafileCommand:
                        polyLineMetafileCommand.ShowUICallback(commandView);
                        metafileCommandViewModel.Label = metafileCommandViewModel.DoGetLabel();
                        break;
                    case SetPenMetafileCommand setPenMetafileCommand:
                        setPenMetafileCommand.ShowUICallback(commandView);
                        // A SetPen change can alter the shared pen set, so the pen set display is
                        // refreshed.
                        owner.OnCurrentSharedPenSetRefreshing();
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

                // The parent of a metafile command is always treated as a PathViewModel. Its label
                // is refreshed because it summarises its commands.
                metafileCommandViewModel.MarkableVectorGraphic.IsDirty = true;
                ((PathViewModel)metafileCommandViewModel.Parent).RefreshLabel();

                owner._mementoService.AddCompoundMemento(owner.UndoRedoManager, mementos, "command change");

                owner._eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);

                if (doRerender)
                    owner._eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

                if (owner._isShowingMassUpdatePensUI.Item1 != 0)
                {
                    owner.ShowMassUpdatePensUI(owner._subDialogService, false);
                }

                var isShowingUI = owner._isShowingUI;
                owner._isShowingUI = false;
                owner._eventAggregator.GetEvent<MetafileCommandPropertiesChangedEvent>().Publish();
                owner._isShowingUI = isShowingUI;
            }

            internal void OnDialogClosed(IDialogResult x)
            {
                // Results from a dialog older than the last request are ignored, so the owner's UI
                // flags and handlers are left alone.
                if (x.Parameters.TryGetValue<Guid>("ID", out var id) == false || id != owner._lastUIRequestID)
                    return;

                // Only polyline dialogs subscribe to selection and split events, so only they need
                // them detached.
                if (command is PolyLineMetafileCommand)
                {
                    if (ui != null)
                    {
                        PolyLineView polyLineView = (PolyLineView)ui;
                        polyLineView.SelectedIndicesChanged -= OnSelectedIndicesChanged;
                        polyLineView.SplitPolyLine -= OnPolyLineSplit;
                    }
                }

                owner._isShowingUI = false;
                owner._isShowingMassUpdatePensUI = (0, null);
            }

            internal PolyLineMetafileCommand DoSplit(int splitIndex, IList<IMemento<JobDefinition>> mementos)
            {
                var newPolyLine = new PolyLineMetafileCommand();
                var polyLine = (PolyLineMetafileCommand)command;

                // The property memento is taken before any point is removed, so undo restores the
                // full point list.
                mementos.Add(owner.CreateMetafileCommandPropertyMemento(metafileCommandViewModel.Item));

                int pointCount = polyLine.Points.Count;
                // The loop count is fixed before the loop, and each step removes the point at
                // splitIndex, so the later points slide down into that slot. For example, with 5
                // points and splitIndex 2, points 2, 3 and 4 move to the new polyline in order,
                // and the original keeps points 0 and 1. If splitIndex is at or past the end,
                // nothing moves and the new polyline is empty.
                for (int i = splitIndex; i < pointCount; i++)
                {
                    newPolyLine.AddPoint(polyLine.Points[splitIndex]);
                    polyLine.Points.RemoveAt(splitIndex);
                }

                return newPolyLine;
            }

            internal void OnPolyLineSplit(int splitIndex)
            {
                IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
                var newPolyLine = DoSplit(splitIndex, mementos);

                PathViewModel parentPath = (PathViewModel)metafileCommandViewModel.Parent;
                int newPathIndex = parentPath.MetafileCommands.IndexOf(metafileCommandViewModel) + 1;
                // The split-off tail is inserted directly after the original polyline in the same
                // path.
                var newMetafileCommandViewModel = owner.DoInsertMetafileCommand(parentPath, newPathIndex, newPolyLine, false);
                mementos.Add(owner.CreateAddMetafileCommandMemento(newMetafileCommandViewModel, newPathIndex, true));

                // Split and insert form one undo step.
                owner._mementoService.AddCompoundMemento(owner.UndoRedoManager, mementos, "split polyline");

                owner._eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            }

            internal void OnInsertPoint(int index, dvec3 location)
            {
                IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

                PathViewModel parentPath = (PathViewModel)metafileCommandViewModel.Parent;
                LayerViewModel parentLayer = (LayerViewModel)parentPath.Parent;

                // The new path goes directly after the current path in the same layer, so the
                // marking order of the tail is kept.
                int newPathIndex = parentLayer.Paths.IndexOf(parentPath) + 1;
                var newPath = owner.DoAddPath(parentLayer, newPathIndex, location);
                mementos.Add(owner.CreateAddPathMemento(newPath, newPathIndex, true));

                var newTopPolyLine = DoSplit(index, mementos);
                var newTopMetafileCommandViewModel = owner.DoInsertMetafileCommand(newPath, 0, newTopPolyLine, false);
                mementos.Add(owner.CreateAddMetafileCommandMemento(newTopMetafileCommandViewModel, 0, true));

                // This is read after DoSplit and the insert, which leave metafileCommandViewModel
                // in parentPath. Everything after it belongs behind the inserted point.
                int bottomPolyLineIndex = parentPath.MetafileCommands.IndexOf(metafileCommandViewModel) + 1;

                int moveCount = parentPath.MetafileCommands.Count - bottomPolyLineIndex;

                // Each move takes the command out of parentPath, so the next one always sits at
                // the same bottomPolyLineIndex. The destination is i + 1 because slot 0 of newPath
                // already holds the split-off top polyline. For example, with 4 commands and the
                // edited one at index 1, the commands at 2 and 3 move to 1 and 2 in newPath.
                for (int i = 0; i < moveCount; i++)
                {
                    owner.DoMoveMetafileCommand(parentPath, bottomPolyLineIndex, newPath, i + 1, mementos);
                }

                metafileCommandViewModel.Label = metafileCommandViewModel.DoGetLabel();

                owner._mementoService.AddCompoundMemento(owner.UndoRedoManager, mementos, "delete point without closing");

                // After the insert, the first point of the new top polyline is selected.
                owner.DoSelectItems(new HashSet<BaseSelectedJobItem>()
                {
                    new SelectedMetafileCommand()
                    {
                        JobElementHolder = parentPath.JobElementHolderViewModel.JobElementHolder,
                        VectorGraphicElement = newTopPolyLine,
                        PointIndex = 0,
                    },
                });

                owner._eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            }

            internal void OnSelectedIndicesChanged(HashSet<int> indices)
            {
                // The same set of point indices is paired with every selected job item.
                owner.OnJobSelectedItemsChanged(owner.SelectedJobItems.Select(x => (x, indices)).ToList(), true, false, false, true);
            }
        }

        private sealed partial class cl
        {
            public JobDefinitionViewModel owner;
            public Dictionary<PenSet, HashSet<int>> penMap;
            public MarkerPen commonMarkerPen;
            public MarkerPen dirtyStatusMaskingPen;
            public IList<BaseJobItemViewModel> jobItems;
            public Dictionary<BaseJobItemViewModel, (PenSet, HashSet<int>)> penNumberMap;
            public Action<BaseJobItemViewModel, int> setPenNumberDelegate;
            public bool forceRerender;

            internal void OnMassUpdatePensDialogClosed(IDialogResult x)
            {
                var found = x.Parameters.TryGetValue<Guid>("ID", out var id);

                // Only the most recent mass-update dialog may clear the flag or apply its result.
                if (found == false || id != owner._lastMassUpdatePensUIRequestID)
                    return;

                owner._isShowingMassUpdatePensUI = (0, null);

                found = x.Parameters.TryGetValue<int>("SelectedActionIndex", out var selectedActionIndex);
                // Pens are applied only when action 0 was chosen. A missing index is treated the
                // same as any other action and does nothing.
                if (found == false || selectedActionIndex != 0)
                    return;

                abi(x);
            }
        }
    }
}
