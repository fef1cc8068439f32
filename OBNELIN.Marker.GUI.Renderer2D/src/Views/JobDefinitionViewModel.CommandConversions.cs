/*
 * Rewrites the selected commands inside paths of the job definition: joining similar arcs,
 * flattening Z, splitting in two, thinning polylines, and converting to polylines, lines, circular
 * arcs or ellipses. Apart from arc joining, each command suspends rendering and then handles each
 * selected command view model the same way: it records a memento for the old command, deletes it,
 * inserts its replacement at the same index, records a memento for the new one and marks the
 * owning graphic dirty. All mementos go into one compound entry, so a single undo reverts the
 * whole batch. The new view models are then selected, rendering resumes and the workspace
 * refreshes. Arc joining instead edits a path snapshot through PreparePathUndoPart1 and
 * PreparePathUndoPart2.
 */
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        /// <summary>
        /// Only the path that owns the first selected command is edited. Selected commands are
        /// located by their index in that path.
        /// </summary>
        private void JoinSimilarArcsOnCmd()
        {
            var cmdVMs = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            // An empty selection returns before any undo state is prepared.
            if (cmdVMs.Count == 0) return;

            var firstCmdVM = cmdVMs[0];
            var pathVM = (PathViewModel)firstCmdVM.Parent;

            // PreparePathUndoPart1 yields the path's index, its current mementos, its layer and a
            // path whose Commands are read below by the same indices as the live path.
            var tuple = PreparePathUndoPart1(pathVM);
            var index = tuple.Item1;
            var oldMementos = tuple.Item2;
            var layerVM = tuple.Item3;
            var oldPath = tuple.Item4;

            var path = pathVM.Item.VectorGraphicElement;

            var newArcs = new List<ArcToMetafileCommand>();
            foreach (var cmdVM in cmdVMs)
            {
                var cmd = cmdVM.Item.VectorGraphicElement;
                if (cmd is ArcToMetafileCommand)
                {
                    // The live command's position maps it to the matching arc in oldPath. The
                    // optimizer therefore receives oldPath's own arc objects rather than the view
                    // model's.
                    var commandIndex = path.GetCommandIndex(cmd);
                    if (commandIndex >= 0)
                        newArcs.Add((ArcToMetafileCommand)oldPath.Commands[commandIndex]);
                }
            }
            var optimizer = pathVM.MarkableVectorGraphic.VectorGraphicEngine.VectorGraphicOptimizer;
            // Arcs are judged similar within the location tolerance, and the join is applied to
            // oldPath.
            optimizer.JoinSimilarArcs(oldPath, newArcs, _tolerances.Location);

            // The undo entry is completed from the values captured before the edit, together with
            // the joined oldPath.
            PreparePathUndoPart2(layerVM, pathVM, index, oldPath, oldMementos, "join similar arcs");
        }

        private void SetZCoordinatesToZeroOnCmd()
        {
            var commandVMs = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var items = new HashSet<BaseSelectedJobItem>();

            // Rendering stays suspended during the batch so that intermediate delete/insert states
            // are not drawn; it is resumed at the end.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string description = "set z-coordinates to zero";

            foreach (var commandVm in commandVMs)
            {
                var pathVm = (PathViewModel)commandVm.Parent;
                var oldCmd = commandVm.Item.VectorGraphicElement;

                // A copy is flattened and inserted, so the original command, still held by the
                // delete memento recorded just below, keeps its Z values for undo.
                var cmd = InstanceResolver.Create<Func<Type, BaseMetafileCommand>>()(oldCmd.GetType()).CopyFrom(oldCmd);
                // The replacement also takes the original's SegmentEndPointPair.
                cmd.SegmentEndPointPair = oldCmd.SegmentEndPointPair;
                cmd.SetZCoordsToZero();

                // The index is looked up afresh on each pass. When several commands of one path
                // are selected, earlier replacements sit at their old positions, so later indices
                // stay valid.
                int index = pathVm.MetafileCommands.IndexOf(commandVm);
                // The memento for the outgoing command is created before the deletion, while the
                // command is still at index.
                mementos.Add(CreateAddMetafileCommandMemento(commandVm, index, false));
                DoDeleteMetafileCommand(pathVm, index);

                // Inserting at the same index keeps the command order of the path unchanged.
                var newCmdVm = DoInsertMetafileCommand(pathVm, index, cmd, false);
                mementos.Add(CreateAddMetafileCommandMemento(newCmdVm, index, true));

                items.Add(newCmdVm.Item);

                ((BaseMarkableVectorGraphic)newCmdVm.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
            }

            // Every replacement in this batch becomes one undo step.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            // The old view models are gone, so the selection is moved to the inserted ones.
            DoSelectItems(items);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        private void SplitIntoTwoOnCmd()
        {
            var commandVMs = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var items = new HashSet<BaseSelectedJobItem>();

            var selectedItems = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();
            // When every selected item is a polyline and either several are selected or the single
            // one has a PointIndex other than -1, the work goes to the point-level conversion to
            // laser-on commands. For example, one polyline with point 3 selected is delegated,
            // while a single polyline with PointIndex -1 falls through to the whole-command split
            // below.
            if (CheckOnPolylines(selectedItems) && selectedItems.Count > 0)
                if (selectedItems.Count > 1 || selectedItems[0].PointIndex != -1)
                {
                    ConvertPolylinePointsToOtherTypes(typeof(LaserOnMetafileCommand), selectedItems, 0, null);
                    return;
                }

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string description = "split the command into two";

            foreach (var commandVm in commandVMs)
            {
                var pathVm = (PathViewModel)commandVm.Parent;
                var cmd = commandVm.Item.VectorGraphicElement;

                // An empty result means the command was not split, and it is left in place.
                // Otherwise the first two entries are used as the two halves.
                var cmds = cmd.SplitIntoTwo();
                if (cmds.Count == 0)
                    continue;

                int index = pathVm.MetafileCommands.IndexOf(commandVm);
                mementos.Add(CreateAddMetafileCommandMemento(commandVm, index, false));
                DoDeleteMetafileCommand(pathVm, index);

                var newCmdVm1 = DoInsertMetafileCommand(pathVm, index, cmds[0], false);
                mementos.Add(CreateAddMetafileCommandMemento(newCmdVm1, index, true));
                // The second half goes directly after the first. A command at index 4 becomes
                // pieces at 4 and 5.
                index++;

                var newCmdVm2 = DoInsertMetafileCommand(pathVm, index, cmds[1], false);
                mementos.Add(CreateAddMetafileCommandMemento(newCmdVm2, index, true));

                items.Add(newCmdVm1.Item);
                items.Add(newCmdVm2.Item);

                ((BaseMarkableVectorGraphic)newCmdVm1.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
                ((BaseMarkableVectorGraphic)newCmdVm2.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            DoSelectItems(items);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Returns true only when the list is non-empty and every entry's element is a polyline. An
        /// empty list returns false.
        /// </summary>
        private bool CheckOnPolylines(List<SelectedMetafileCommand> selectedItems)
        {
            if (selectedItems.Count < 1)
                return false;

            foreach (var selectedItem in selectedItems)
                if (!(selectedItem.VectorGraphicElement is PolyLineMetafileCommand))
                    return false;

            return true;
        }

        private void RemoveStraightPointsOnCmd()
        {
            var commandVMs = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var items = new HashSet<BaseSelectedJobItem>();

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string description = "remove linear points";

            foreach (var commandVm in commandVMs)
            {
                var pathVm = (PathViewModel)commandVm.Parent;
                var cmd = commandVm.Item.VectorGraphicElement;
                // Only polylines are thinned. Other selected commands are skipped and get no
                // mementos.
                if (!(cmd is PolyLineMetafileCommand))
                    continue;

                var polyline = (PolyLineMetafileCommand)cmd;
                // A new polyline receives copies of the points, so the original keeps all its
                // points for the undo memento.
                var p = new PolyLineMetafileCommand { SegmentEndPointPair = polyline.SegmentEndPointPair };
                foreach (var pt in polyline.Points)
                    p.AddPoint(pt);
                // Points are removed against the collinearity distance tolerance.
                p.RemoveStraightPoints(_tolerances.CollinearityDistance);

                int index = pathVm.MetafileCommands.IndexOf(commandVm);
                mementos.Add(CreateAddMetafileCommandMemento(commandVm, index, false));
                DoDeleteMetafileCommand(pathVm, index);

                var newCmdVm = DoInsertMetafileCommand(pathVm, index, p, false);
                mementos.Add(CreateAddMetafileCommandMemento(newCmdVm, index, true));

                items.Add(newCmdVm.Item);

                ((BaseMarkableVectorGraphic)newCmdVm.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            DoSelectItems(items);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        private void RemoveDuplicatesOnCmd()
        {
            var commandVMs = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var items = new HashSet<BaseSelectedJobItem>();

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string description = "remove duplicates";

            foreach (var commandVm in commandVMs)
            {
                var pathVm = (PathViewModel)commandVm.Parent;
                var cmd = commandVm.Item.VectorGraphicElement;
                // Only polylines are processed, as in RemoveStraightPointsOnCmd.
                if (!(cmd is PolyLineMetafileCommand))
                    continue;

                var polyline = (PolyLineMetafileCommand)cmd;
                // Again a copy is edited, which leaves the original intact for undo.
                var p = new PolyLineMetafileCommand { SegmentEndPointPair = polyline.SegmentEndPointPair };
                foreach (var pt in polyline.Points)
                    p.AddPoint(pt);
                // Loops are removed within the location tolerance.
                p.RemoveLoops(_tolerances.Location);

                int index = pathVm.MetafileCommands.IndexOf(commandVm);
                mementos.Add(CreateAddMetafileCommandMemento(commandVm, index, false));
                DoDeleteMetafileCommand(pathVm, index);

                var newCmdVm = DoInsertMetafileCommand(pathVm, index, p, false);
                mementos.Add(CreateAddMetafileCommandMemento(newCmdVm, index, true));

                items.Add(newCmdVm.Item);

                ((BaseMarkableVectorGraphic)newCmdVm.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
            }

            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            DoSelectItems(items);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        private void ConvertToLineOnCmd()
        {
            // Asks for one point with zero collinearity distance, so each command is reduced to a
            // single straight segment.
            ConvertToPolyline(1, 0);
        }

        private void ConvertToPolylineOnCmd()
        {
            // Uses the configured point count and collinearity distance for a finer approximation.
            ConvertToPolyline(_tolerances.NumOfPoints, _tolerances.CollinearityDistance);
        }

        private void ConvertToPolyline(int numOfPoints, double collinearityDistance)
        {
            var commandVMs = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            // Holds the result for the most recently processed command and is checked after the
            // batch.
            PolyLineMetafileCommand polyline = null;
            var items = new HashSet<BaseSelectedJobItem>();

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string description = "convert to polyline";

            foreach (var commandVm in commandVMs)
            {
                var pathVm = (PathViewModel)commandVm.Parent;
                var cmd = commandVm.Item.VectorGraphicElement;

                polyline = cmd.CreatePolyline(numOfPoints, collinearityDistance);
                // Commands that cannot be converted are skipped, and the batch carries on.
                if (polyline == null)
                    continue;

                int index = pathVm.MetafileCommands.IndexOf(commandVm);
                mementos.Add(CreateAddMetafileCommandMemento(commandVm, index, false));
                DoDeleteMetafileCommand(pathVm, index);

                var newCmdVm = DoInsertMetafileCommand(pathVm, index, polyline, false);
                mementos.Add(CreateAddMetafileCommandMemento(newCmdVm, index, true));

                items.Add(newCmdVm.Item);

                ((BaseMarkableVectorGraphic)newCmdVm.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
            }
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            DoSelectItems(items);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));

            // Throws only after the undo entry, selection and refresh are done. It fires when the
            // last selected command could not be converted or when nothing was selected. For
            // example, with two selected commands where only the second fails, the first stays
            // converted and undoable, and the exception still follows.
            if (polyline == null)
                throw new NotSupportedException();
        }

        private void ConvertToCircularArcOnCmd()
        {
            // Converts the selection to circular arcs.
            this.ConvertToArcOnCmd(false);
        }

        private void ConvertToEllipticalArcOnCmd()
        {
            // Converts the selection to elliptical arcs. Existing arcs are turned into ellipses as
            // well.
            this.ConvertToArcOnCmd(true);
        }

        private void ConvertToArcOnCmd(bool isEllipse)
        {
            var commandVMs = SelectedJobItems.OfType<MetafileCommandViewModel>().ToList();
            var items = new HashSet<BaseSelectedJobItem>();
            var selectedItems = _jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>().ToList();

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();
            string description = "convert to arc";

            foreach (var commandVm in commandVMs)
            {
                var pathVm = (PathViewModel)commandVm.Parent;
                var cmd = commandVm.Item.VectorGraphicElement;
                // When a type filter is set, only commands of exactly that runtime type are
                // converted.
                if (_typeFilter != null && _typeFilter != cmd.GetType())
                    continue;

                // CreateArc may return null for a command that is already an arc. Such a command
                // is still replaced in the elliptical case, which lets the elliptical branch turn
                // an existing arc into an ellipse.
                var arc = cmd.CreateArc(-1, _tolerances.NumOfPoints, _tolerances.CollinearityDistance);
                if (arc == null && !(isEllipse && cmd is ArcToMetafileCommand))
                    continue;

                int index = pathVm.MetafileCommands.IndexOf(commandVm);
                mementos.Add(CreateAddMetafileCommandMemento(commandVm, index, false));
                DoDeleteMetafileCommand(pathVm, index);

                MetafileCommandViewModel newCmdVm;
                // For the elliptical case on an existing arc, the ellipse built from that arc is
                // inserted and the CreateArc result is not used. In every other case the arc from
                // CreateArc is inserted.
                if (isEllipse && cmd is ArcToMetafileCommand orgArc)
                {
                    var ellipse = orgArc.CreateEllipse();
                    newCmdVm = DoInsertMetafileCommand(pathVm, index, ellipse, false);
                }
                else
                    newCmdVm = DoInsertMetafileCommand(pathVm, index, arc, false);

                mementos.Add(CreateAddMetafileCommandMemento(newCmdVm, index, true));

                items.Add(newCmdVm.Item);

                ((BaseMarkableVectorGraphic)newCmdVm.JobElementHolderViewModel.JobElementHolder.JobElement).IsDirty = true;
            }

            // All conversions, including arc-to-ellipse ones, form one undo step.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, description);

            DoSelectItems(items);

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            // The workspace is redrawn once, after rendering has been re-enabled.
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }
    }
}
