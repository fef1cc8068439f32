/*
 * Applies three kinds of user edit to the job definition, each recorded as an undo memento: a new
 * pen for selected paths, commands, layers and job elements; a merge of the selected job items
 * into one new persistent vector graphic; and a shared settings dialog for several job items or
 * metafile commands at once. Pen changes work layer by layer on a clone from
 * PrepareLayerUndoPart1, which PrepareLayerUndoPart2 then records. The merge first dry-runs the
 * whole job to get each element's processed model matrix, then bakes those matrices into cloned
 * geometry. Both settings dialogs share the _lastUIRequestID field, so only the newest dialog's
 * close event is acted on. ShowDeviceUI looks up or builds the view model for an IO controller and
 * publishes a request to show its UI.
 */
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Plugin.Controls.Fillings;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region ChangePen

        /// <summary>
        /// Sets newPen on the paths and commands below layer level, then passes lvms and jvms to
        /// ChangePenOnLayers and ChangePenOnJobElements. Each affected layer is edited as the clone
        /// returned by PrepareLayerUndoPart1, so the original stays unchanged until
        /// PrepareLayerUndoPart2 records the change with undoText.
        /// </summary>
        public void ChangePen(List<MetafileCommandViewModel> cvms, List<PathViewModel> pvms, List<SelectedMetafileCommand> selectedItems, List<LayerViewModel> lvms, List<JobElementHolderViewModel> jvms, int newPen, bool isSinglePen, string undoText)
        {
            // This clears the caller's list. No paths are then gathered from commands, and
            // cmdHolderPathViewModels is empty for every layer, so the paths in pvms get their
            // whole PenNumber changed instead of set-pen commands around a selection.
            if (isSinglePen)
            {
                // remove selected commands because their paths will be changed to newPen.
                cvms.Clear();
            }

            var cmdPathViewModels = GetAffectedOrgPathViewModels(cvms, null);

            // Union drops a path that is both selected directly and holds a selected command, so
            // each path is handled once.
            var affectedPathViewModels = pvms.Union(cmdPathViewModels).ToList();

            var affectedOrgLayers = GetAffectedOrgLayerViewModels(affectedPathViewModels);
            foreach (var affectedOrgLayer in affectedOrgLayers)
            {
                // Selections are split by layer so each layer gets its own clone and its own undo
                // entry.
                var affectedItems = GetSelectedItemsInLayer(selectedItems, affectedOrgLayer.Item.VectorGraphicElement);
                var hostPathViewModels = GetAffectedOrgPathViewModels(affectedItems, affectedOrgLayer);
                var cmdHolderPathViewModels = GetAffectedOrgPathViewModels(cvms, affectedOrgLayer);

                var affectedPathViewModelsInLayer = GetAffectedOrgPathViewModelsInLayer(pvms, affectedOrgLayer);

                var affectedAndCmdHolderPathViewModels = cmdHolderPathViewModels.Union(affectedPathViewModelsInLayer).ToList();


                var affectedMetafileCommands = CheckOnSelectedPolylinePoints(affectedItems);
                var selectedCmds = GetCmdsFromSelection(affectedItems);

                var (newNumberOfCmds, newOldCmds, newLayer) = PrepareLayerUndoPart1(affectedOrgLayer);

                // Maps each original command to its clone, so selections, which point at original
                // commands, can be found in newLayer.
                var clonedCmdMapping = CreateCmdDictionary(affectedOrgLayer, newLayer);

                var clonedSelectedCmds = GetClonedCmdsFromSelection(clonedCmdMapping, selectedCmds);

                bool hasSelectedPolylinesPoints = affectedMetafileCommands.Count > 0;
                // Selected polyline points are turned into separate commands with newPen inside
                // newLayer. Their polylines are then taken out of clonedSelectedCmds so the
                // per-path loop below does not wrap them again.
                if (hasSelectedPolylinesPoints)
                {
                    // convert selections of the polyline points to other types
                    ConvertPolylinePointsToOtherTypes(
                                                      typeof(SetPenMetafileCommand),
                                                      affectedItems,
                                                      newPen,
                                                      newLayer);

                    // remove handled polylines from cloned cmds
                    RemoveHandledPolylinesFromClonedCmds(affectedMetafileCommands, clonedCmdMapping, clonedSelectedCmds);
                }


                foreach (var viewModel in affectedAndCmdHolderPathViewModels)
                {

                    var oldPen = GetOldPenOfPath(viewModel);
                    var pathViewModelIdx = GetPathViewModelIdx(viewModel);
                    // The index found in the original layer is used on the clone, so this relies
                    // on the clone keeping the order of its paths.
                    var path = newLayer.Paths[pathViewModelIdx];

                    var clonedSelectedCmdsInPath = GetSelectedClonedCommandsInPath(clonedSelectedCmds, newLayer.Paths[pathViewModelIdx]);
                    // A path with selected commands keeps its own pen. Only those commands are
                    // wrapped so they mark with newPen and the path's oldPen follows them.
                    if (clonedSelectedCmdsInPath.Count > 0)
                    {
                        SurroundCommandsWithPen(clonedSelectedCmdsInPath, oldPen, newPen, path);
                    }
                    else
                    {
                        // Paths that host selected items or hold selected commands but have no
                        // cloned selected commands left keep their pen, for example when their
                        // only selection was polyline points handled above. Only paths selected as
                        // a whole get a new PenNumber.
                        if (!hostPathViewModels.Contains(viewModel) && !cmdHolderPathViewModels.Contains(viewModel))
                        {
                            path.PenNumber = newPen;
                        }
                    }
                }

                // With a single pen every set-pen command is stripped from each path of the layer,
                // so a path's PenNumber alone sets its pen. Otherwise only
                // RemoveDoubleSetPenCommands runs, and set-pen commands added around selections
                // stay.
                if (isSinglePen)
                {
                    foreach (var path in newLayer.Paths)
                    {
                        RemoveSetPenCommands(path);
                    }
                }
                else
                {
                    foreach (var path in newLayer.Paths)
                    {
                        RemoveDoubleSetPenCommands(path);
                    }
                }

                PrepareLayerUndoPart2(affectedOrgLayer, newNumberOfCmds, newLayer, newOldCmds, undoText);
            }

            ChangePenOnLayers(lvms, newPen, isSinglePen, undoText);
            ChangePenOnJobElements(jvms, newPen, isSinglePen, undoText);
        }

        #endregion

        #region CombineToNewPersistentVectorGraphic

        /// <summary>
        /// Builds one persistent vector graphic from the selected job items as they look after
        /// processing. It inserts it and deletes the originals, as a single undo step.
        /// </summary>
        public void CombineIntoNewVectorGraphic()
        {
            var processedJobElementHolders = new List<JobElementHolderAndProcessData>();
            var selectedJobItems = SelectedJobItems.ToList();

            // Called for each processing stage of the dry run. Only the AfterProcessing stage of
            // markable elements is kept, with the configuration the run computed and the iteration
            // tag.
            void onProcessingStageFinished(object sender, ProcessingStageFinishedEventArgs e)
            {
                if (e.WaitType == JobElementExecutor.WaitType.AfterProcessing && e.JobElement.JobElementHolder.JobElement is BaseMarkableJobElement)
                {
                    var jobElementHolder = e.JobElement.JobElementHolder;
                    var markableConfiguration = e.ProcessMarkableConfiguration;
                    string tag = e.JobElement.IterationTag;

                    // An element run more than once appears once per distinct tag; a repeat of the
                    // same holder and tag is ignored.
                    if (processedJobElementHolders.Any(x => x.JobElementHolder == jobElementHolder && x.Tag == tag)) return;

                    var processData = new JobElementHolderAndProcessData(jobElementHolder, markableConfiguration, tag);
                    processedJobElementHolders.Add(processData);
                }
            }

            // Wait blocks the calling thread until the dry run has finished.
            // processedJobElementHolders is therefore complete before it is read below. The
            // callback may run on another thread.
            Task.Run(() => _markerAPI.JobManager.DryRunAsync(JobDefinition, false, null, onProcessingStageFinished).Wait()).Wait();

            var selectedJobElementHolders = selectedJobItems.Select(x => x.JobElementHolderViewModel.JobElementHolder).ToList();

            BaseMarkablePersistentVectorGraphic newVectorGraphic = CreateNewVectorGraphicFromProcessedJobElementHolders(processedJobElementHolders, selectedJobElementHolders);

            var newJeh = _markerAPI.JobManager.CreateJobElementHolder(
                                                                      newVectorGraphic,
                                                                      1,
                                                                      newVectorGraphic.GetType().Name,
                                                                      Guid.NewGuid()
                                                                     );

            // Rendering is suspended while the insert and delete change the tree, and resumed
            // after the compound memento is stored, followed by one workspace refresh.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            var collectionUndo = new List<IMemento<JobDefinition>>();

            var title = "combine into new vector graphic";

            // The new holder is inserted before the selected items are deleted. Both mementos go
            // into collectionUndo, so one undo reverts the whole merge.
            SmartInsertJobElement(newJeh, true, true, collectionUndo);
            DeleteJobElement(selectedJobItems, collectionUndo);

            _mementoService.AddCompoundMemento(UndoRedoManager, collectionUndo, title);



            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Creates an instance of the first plugin type that derives from
        /// BaseMarkablePersistentVectorGraphic. It then copies into it the geometry of every
        /// processed holder that is selected or lies under a selected holder, transformed by the
        /// matrices from the dry run.
        /// </summary>
        private BaseMarkablePersistentVectorGraphic CreateNewVectorGraphicFromProcessedJobElementHolders(List<JobElementHolderAndProcessData> processedJobElementHolders, List<JobElementHolder> selectedJobElementHolders)
        {
            // If the plugin map has no entry for BaseMarkableVectorGraphic, or no type in it is
            // assignable to the persistent type, pvgType is null. FirstOrDefault on the pairs then
            // yields a pair whose Key is null.
            var pvgType = _pluginMap.ContainsKey(typeof(BaseMarkableVectorGraphic))
                        ? _pluginMap[typeof(BaseMarkableVectorGraphic)]
                                    .FirstOrDefault(x => typeof(BaseMarkablePersistentVectorGraphic).IsAssignableFrom(x.Key))
                                    .Key
                        : null;


            if (pvgType == null) throw new ApplicationException("Cannot convert to vector graphic. No persistent vector graphic object is available in your plug-ins. Please check your plug-ins.");

            var newJeh = (BaseMarkablePersistentVectorGraphic)_markerAPI.JobElementManager.Create(pvgType);

            var newLayers = newJeh.VectorGraphicEngine;

            var tmpProcessedJobElementHolders = new List<JobElementHolderAndProcessData>();
            foreach (var holder in processedJobElementHolders)
            {
                var jehs = new List<JobElementHolder>();
                GetAllJobElementHolder(holder.JobElementHolder, jehs);
                // A processed holder counts when it is selected itself or any of its ancestors is.
                // Children of a selected group are taken in this way.
                var isIncludedInSelectedJehs = IsIncludedJobElementHolders(jehs, selectedJobElementHolders);

                if (selectedJobElementHolders.Contains(holder.JobElementHolder) || isIncludedInSelectedJehs)
                {
                    tmpProcessedJobElementHolders.Add(holder);
                }
            }

            var parents = new List<JobElementHolder>();
            foreach (var holder in tmpProcessedJobElementHolders)
            {
                var parent = holder.JobElementHolder.Parent;
                if (!parents.Contains(parent))
                {
                    parents.Add(parent);
                }
            }

            // All kept holders share one parent, which may be null for top-level holders.
            bool isSingleSelection = parents.Count == 1;

            if (isSingleSelection)
            {
                var afterFilter = new List<JobElementHolderAndProcessData>();
                var digits = "123456789".ToCharArray();
                foreach (var holder in tmpProcessedJobElementHolders)
                {
                    // With one shared parent, holders whose tag contains any digit 1 to 9 are
                    // dropped. For example, a holder tagged "A0" is kept and one tagged "A2" is
                    // dropped.
                    int index = holder.Tag.IndexOfAny(digits);
                    bool isContainsDigit = index >= 0;

                    if (!isContainsDigit) afterFilter.Add(holder);
                }

                tmpProcessedJobElementHolders = afterFilter;
            }


            foreach (var processedJobElementHolder in tmpProcessedJobElementHolders)
            {
                var jeh = processedJobElementHolder.JobElementHolder;
                var jobElement = jeh.JobElement;

                if (jobElement is BaseMarkableVectorGraphic markableVectorGraphic)
                {
                    var vectorGraphic = markableVectorGraphic.VectorGraphicEngine;
                    var modelMatrix = processedJobElementHolder.MarkableConfiguration.ModelMatrix;
                    // This is the product of the parent chain's matrices, without the holder's own
                    // matrix.
                    var parentMatrix = ComputeCumulativeModelMatrix(jeh, dmat4.Identity);
                    var invParentMatrix = parentMatrix.Inverse;
                    // With a single shared parent the parent's transform is undone, leaving
                    // coordinates relative to that parent. Otherwise the full model matrix from
                    // the dry run is baked in.
                    var localModelMatrix = isSingleSelection ? invParentMatrix * modelMatrix : modelMatrix;

                    var scale = Utils.GetScaleAbs(modelMatrix);
                    // Unequal absolute scales, for example (2, 1), would stretch a circular arc
                    // into an ellipse, so such arcs are converted below.
                    bool isArcToCmdRotated = scale.x != scale.y;

                    // An element with no layers yet is initialized first, so it has geometry to
                    // copy.
                    if (vectorGraphic.Layers.Count == 0)
                    {
                        markableVectorGraphic.Initialize();
                    }

                    // text
                    if (markableVectorGraphic is IMarkableTextVectorGraphic mstvg)
                    {
                        var newTextLayer = newLayers.AddTextLayer();
                        newTextLayer.Text = mstvg.Text;
                        newTextLayer.FontInformation = mstvg.FontInformation;
                        // Column3.xyz is the translation part of the matrix.
                        newTextLayer.Offset = localModelMatrix.Column3.xyz;
                        Utils.GetScaleAbsRotation3D(localModelMatrix, out var outScale, out var outRotation);
                        var flipped = new ivec2(
                                                jeh.MarkableConfiguration.FlippedAxes.x ? -1 : 1,
                                                jeh.MarkableConfiguration.FlippedAxes.y ? -1 : 1);
                        // Flipped axes turn their scale negative. For example, FlippedAxes.x set
                        // with outScale.xy (2, 3) gives Scale (-2, 3). The flags are read from the
                        // holder's own configuration, not from the one the dry run produced.
                        newTextLayer.Scale = outScale.xy * (dvec2)flipped;
                        newTextLayer.Rotation = outRotation.z;

                        UpdatelocationAspectArcType(vectorGraphic, localModelMatrix, newTextLayer);

                        newTextLayer.PenNumber = markableVectorGraphic.PenNumber;
                    }
                    else
                    {
                        // common vector graphic
                        var vgls = _markerAPI.JobElementManager.CloneLayers(vectorGraphic.Layers);

                        foreach (var newLayer in vgls)
                        {
                            foreach (var path in newLayer.Paths)
                            {
                                // The location is transformed as a point, with w = 1, so
                                // translation applies.
                                path.Location = (localModelMatrix * new dvec4(path.Location, 1)).xyz;

                                for (int iCmd = 0; iCmd < path.Commands.Count; iCmd++)
                                {
                                    BaseMetafileCommand cmd = path.Commands[iCmd];

                                    if (cmd is ArcToMetafileCommand && isArcToCmdRotated)
                                    {
                                        // cmd is reassigned to the new ellipse, so the ellipse
                                        // step and the point loop below work on the command that
                                        // now sits in the path.
                                        cmd = ConvertArcToToArcTo3PointCommand(path, iCmd);
                                    }

                                    if (cmd is EllipseToMetafileCommand ellipseCmd)
                                    {
                                        // This must run before the point loop. UpdateEllipseCmd
                                        // transforms the start and center points itself and needs
                                        // their untransformed values.
                                        UpdateEllipseCmd(path, iCmd, localModelMatrix);
                                    }

                                    // all
                                    for (int p = 0; p < cmd.PointCount; p++)
                                    {
                                        // Every point of every command is moved as a homogeneous
                                        // point, including an ellipse's center.
                                        cmd[p] = (localModelMatrix * new dvec4(cmd[p], 1)).xyz;
                                    }
                                }
                            }

                            UpdatelocationAspectArcType(vectorGraphic, localModelMatrix, newLayer);

                            newLayer.PenNumber = markableVectorGraphic.PenNumber;
                            // Each layer is appended at the end, so layers keep the order in which
                            // holders were processed.
                            newLayers.InsertLayer(newLayers.Layers.Count, newLayer);
                        }
                    }
                }
            }

            return newJeh;
        }

        /// <summary>Adds the holder's parents, from the nearest up to the root.</summary>
        private static void GetAllJobElementHolder(JobElementHolder jobElementHolder, List<JobElementHolder> jobElementHolders)
        {
            for (var parent = jobElementHolder.Parent; parent != null; parent = parent.Parent)
                jobElementHolders.Add(parent);
        }

        /// <summary>
        /// True when any ancestor is in the selection; an empty ancestor list gives false.
        /// </summary>
        private static bool IsIncludedJobElementHolders(List<JobElementHolder> jobElementHolders, List<JobElementHolder> selectedJobElementHolders)
            => jobElementHolders.Any(selectedJobElementHolders.Contains);

        /// <summary>The matrix of all the holder's parents, applied to the given matrix.</summary>
        private static dmat4 ComputeCumulativeModelMatrix(JobElementHolder jobElementHolder, dmat4 modelMatrix)
            => (jobElementHolder.Parent?.CalculateResultingModelMatrix() ?? dmat4.Identity) * modelMatrix;

        /// <summary>
        /// A matrix that mirrors turns the sweep of arcs and ellipses the other way, which moving
        /// their points alone does not do.
        /// </summary>
        private static void UpdatelocationAspectArcType(VectorGraphicEngine vectorGraphicEngine, dmat4 modelMatrix, VectorGraphicLayer layer)
        {
            // This is the determinant of the 2D part. Zero or above means no mirroring, so nothing
            // changes. For example, scale (-1, 1) gives -1 and flips every sweep in the layer.
            if (modelMatrix.m00 * modelMatrix.m11 - modelMatrix.m01 * modelMatrix.m10 >= 0)
                return;
            foreach (var command in layer.Paths.SelectMany(path => path.Commands))
            {
                if (command is ArcToMetafileCommand arc)
                    arc.Angle = -arc.Angle;
                else if (command is EllipseToMetafileCommand ellipse)
                    ellipse.SweepAngle = -ellipse.SweepAngle;
            }
        }

        /// <summary>
        /// Replaces the circular arc at the index by the same arc as an ellipse, which a matrix
        /// with unequal scales can bend.
        /// </summary>
        private static BaseMetafileCommand ConvertArcToToArcTo3PointCommand(VectorGraphicPath path, int commandIndex)
        {
            // The ellipse is put back at the same index, so command order in the path is kept. It
            // is returned so the caller continues with it.
            var ellipse = path.Commands[commandIndex].CreateEllipse();
            path.RemoveMetafileCommandAt(commandIndex);
            path.InsertMetafileCommand(commandIndex, ellipse);
            return ellipse;
        }

        /// <summary>
        /// Scales the axes and turns the orientation of the ellipse at the index; its center is
        /// moved with the other points.
        /// </summary>
        private static void UpdateEllipseCmd(VectorGraphicPath path, int commandIndex, dmat4 modelMatrix)
        {
            var ellipse = (EllipseToMetafileCommand)path.Commands[commandIndex];
            // rotation is the matrix's turn in the plane and scale its absolute axis scales, both
            // taken from modelMatrix.
            Utils.GetScaleAbsRotation(modelMatrix, out dvec2 scale, out double rotation);
            // The new ratio is computed from the transformed start and center points with the old
            // orientation and ratio. The orientation it returns is for the scaling alone, and
            // rotation is added to it.
            ellipse.AxesRatio = EllipseArithmetic.CalcScaledAxesRatio(ellipse.SegmentEndPointPair.startPoint.TransformPoint(modelMatrix),
                ellipse.CenterPoint.TransformPoint(modelMatrix), ellipse.OrientationAngle, ellipse.AxesRatio, scale,
                out double scaledOrientation, out _, out _);
            ellipse.OrientationAngle = scaledOrientation + rotation;
        }
        #endregion

        #region CommonSettings

        /// <summary>
        /// Shows the settings UI of a clone of the first selected holder and, if confirmed, applies
        /// the clone's values to every selected item. Nothing happens unless all selected items are
        /// holders of the exact same element type.
        /// </summary>
        public void ShowCommonJobItemsSettings()
        {
            var selectedJobItems = SelectedJobItems.ToList();

            // Edits in the dialog go to this clone, so the selected elements stay unchanged until
            // the values are applied.
            var clonedJobElementHolder = _markerAPI.JobElementManager.Clone(selectedJobItems.First().JobElementHolderViewModel.JobElementHolder);
            var clonedJobElement = clonedJobElementHolder.JobElement;

            bool isSameJobElementType = selectedJobItems.All(x => x is JobElementHolderViewModel jvm && jvm.JobElementHolder.JobElement.GetType() == clonedJobElement.GetType());
            if (!isSameJobElementType) return;

            var dp = new DialogParameters()
            {
                { "Item", selectedJobItems.First() },
                { "ActionTitle", string.Format(Renderer2DLanguageService.Instance.SetCustomJobElementValueConfirmAction, selectedJobItems.Count) },
            };

            void action(IDialogResult a) => applyChanges();

            // A new ID replaces the previous one, so handlers left from earlier dialogs no longer
            // match and ignore their close events.
            _lastUIRequestID = Guid.NewGuid();
            dp.Add("RequestID", _lastUIRequestID);


            var ui = clonedJobElement.ShowUI(clonedJobElementHolder, "Setting");

            // Without a UI the method ends before the dialog opens and before the close handler is
            // subscribed.
            if (ui == null) return;

            dp.Add("Content", ui);
            DialogService.Show("ShowUIRequest", dp, action);
            this._isShowingUI = true;


            void applyChanges()
            {
                var collectionUndo = new List<IMemento<JobDefinition>>();
                foreach (var jobItem in selectedJobItems)
                {
                    // The memento is created before ShowUICallback writes the values, so it can
                    // hold each element's prior state.
                    var mep = CreateJobElementPropertyMemento(jobItem.JobElementHolderViewModel.Item);

                    collectionUndo.Add(mep);

                    var jeh = jobItem.JobElementHolderViewModel.JobElementHolder;
                    if (jeh.JobElement is BaseMarkableJobElement mjob)
                    {
                        mjob.ShowUICallback(jeh, ui);
                    }
                }

                _mementoService.AddCompoundMemento(UndoRedoManager, collectionUndo, $"common property changes for {selectedJobItems.Count} objects.");

                OnJobSelectedItemsChanged(false, false, true);
            }

            // Acts only on the close event carrying this dialog's ID. Changes are applied only
            // when the chosen action index is 0, and the UI is disposed in either case.
            void handler(IDialogResult x)
            {
                bool isFound = x.Parameters.TryGetValue<Guid>("ID", out var requestID);
                if (isFound && requestID == _lastUIRequestID)
                {
                    int index = 0;
                    bool hasActionItem = x.Parameters.TryGetValue<int>("SelectedActionIndex", out int actionIndex);
                    if (hasActionItem && actionIndex == index)
                    {
                        applyChanges();
                    }

                    this._isShowingUI = false;
                    clonedJobElement.DisposeUI(ui);
                }
            }

            _eventAggregator.GetEvent<ShowingDialogCloseRequested>().Subscribe(handler, ThreadOption.UIThread);
        }

        /// <summary>
        /// Opens one dialog for the selected metafile commands, showing the values they share, and
        /// on confirmation applies it to every selected command.
        /// </summary>
        public void ShowSelectedCommands()
        {
            var selectedJobItems = SelectedJobItems.ToList();

            var regroupedSelectedJobItems = new List<BaseJobItemViewModel>();
            foreach (var jobItem in selectedJobItems)
            {
                if (jobItem is MetafileCommandViewModel cmdVM)
                {
                    var item = cmdVM.Item;
                    var cmd = item.VectorGraphicElement;

                    if (cmd is PolyLineMetafileCommand polyLineCmd)
                    {
                        // Finds which points of this polyline are selected in the service's
                        // selection.
                        var pointData = GetSelectedPointsInPolyline(_jobDefinitionService.SelectedItems.OfType<SelectedMetafileCommand>()
                            .Where(x => x.VectorGraphicElement == polyLineCmd).Select(x => x.PointIndex), polyLineCmd);
                        int pointCount = pointData.Count;

                        if (pointCount > 0)
                        {
                            // Each selected point adds the polyline's command view model once. For
                            // example, three selected points put that view model in the list three
                            // times.
                            var pointDataAfter = pointData.Select(x => (x.baseJobItemViewModel, jobItem, x.index)).ToList();

                            regroupedSelectedJobItems.AddRange(pointDataAfter.Select(x => x.Item1));
                        }
                        else
                        {
                            regroupedSelectedJobItems.Add(jobItem);
                        }
                    }
                    else
                    {
                        regroupedSelectedJobItems.Add(jobItem);
                    }
                }
                else
                {
                    regroupedSelectedJobItems.Add(jobItem);
                }
            }


            var dp = new DialogParameters()
            {
                { "Item", regroupedSelectedJobItems.First() },
                { "ActionTitle", string.Format(Renderer2DLanguageService.Instance.SetCustomJobElementValueConfirmAction, selectedJobItems.Count) },
            };

            void action(IDialogResult a) => applyChanges();

            _lastUIRequestID = Guid.NewGuid();
            dp.Add("RequestID", _lastUIRequestID);


            // Every regrouped item is cast to MetafileCommandViewModel, so the selection is
            // expected to hold only commands.
            var cmdView = CreateCommonMetafileCommandView(regroupedSelectedJobItems.Select(x => ((MetafileCommandViewModel)x).Item.VectorGraphicElement).ToList());

            dp.Add("Content", cmdView);
            DialogService.Show("ShowUIRequest", dp, action);
            this._isShowingUI = true;

            void applyChanges()
            {
                var collectionUndo = new List<IMemento<JobDefinition>>();
                // The changes go to the original selected items, not the regrouped list.
                foreach (var jobItem in selectedJobItems)
                {
                    var itemVM = (MetafileCommandViewModel)jobItem;
                    var item = itemVM.Item;
                    // The memento is taken before ShowUICallback changes the command.
                    var cmdm = CreateMetafileCommandPropertyMemento(item);
                    collectionUndo.Add(cmdm);

                    var cmd = item.VectorGraphicElement;
                    cmd.ShowUICallback(cmdView);

                    // Marking the graphic dirty and refreshing the parent path's label show the
                    // change in the tree. A workspace refresh follows only when the view asks for
                    // a re-render.
                    itemVM.MarkableVectorGraphic.IsDirty = true;
                    ((PathViewModel)itemVM.Parent).RefreshLabel();
                    if (cmdView.DoRerender == true)
                        _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
                }

                _mementoService.AddCompoundMemento(UndoRedoManager, collectionUndo, "command changes");
            }

            // Same ID and action-index check as in ShowCommonJobItemsSettings. No UI is disposed
            // here.
            void handler(IDialogResult x)
            {
                bool isFound = x.Parameters.TryGetValue<Guid>("ID", out var requestID);
                if (isFound && requestID == _lastUIRequestID)
                {
                    int index = 0;
                    bool hasActionItem = x.Parameters.TryGetValue<int>("SelectedActionIndex", out int actionIndex);
                    if (hasActionItem && actionIndex == index)
                    {
                        applyChanges();
                    }

                    this._isShowingUI = false;
                }
            }

            _eventAggregator.GetEvent<ShowingDialogCloseRequested>().Subscribe(handler, ThreadOption.UIThread);
        }

        #endregion

        /// <summary>
        /// The command view models of the selected points of a polyline, each with its point
        /// index; indices outside the polyline (-1 for the whole command) are left out.
        /// </summary>
        private List<(BaseJobItemViewModel baseJobItemViewModel, int index)> GetSelectedPointsInPolyline(IEnumerable<int> pointIndices, PolyLineMetafileCommand polyLine)
        {
            var result = new List<(BaseJobItemViewModel baseJobItemViewModel, int index)>();
            var viewModel = _jobItemHolderService.JobItemHolderMap.Values.OfType<MetafileCommandViewModel>().FirstOrDefault(x => x.Item.VectorGraphicElement == polyLine);
            if (viewModel == null)
                return result;
            // Repeats and out-of-range values are dropped. For example, indices -1, 2, 2, 5 on a
            // polyline with four points give the single entry with index 2.
            foreach (var pointIndex in pointIndices.Distinct().Where(x => x >= 0 && x < polyLine.PointCount))
                result.Add((viewModel, pointIndex));
            return result;
        }

        /// <summary>
        /// The settings view of a clone of the first command; values the commands do not share are
        /// marked in its mask.
        /// </summary>
        private BaseMetafileCommandView CreateCommonMetafileCommandView(IList<BaseMetafileCommand> metafileCommands)
        {
            var commonMask = new PropertyMask();
            // Only the first command is cloned. Comparing it with each of the others marks the
            // properties that differ in commonMask, so the view can show them as mixed.
            var clonedMetafileCommand = _markerAPI.JobElementManager.CloneMetafileCommands(new List<BaseMetafileCommand> { metafileCommands.First() }).First();
            foreach (var metafileCommand in metafileCommands.Skip(1))
                clonedMetafileCommand.CompareWith(metafileCommand, commonMask);
            return clonedMetafileCommand.ShowUI("Settings", commonMask);
        }

        #region DeviceSettings

        /// <summary>
        /// Looks up the view model of the given IO controller before publishing the request to show
        /// its UI.
        /// </summary>
        private void ShowDeviceUI(BaseIOController ioController)
        {
            var ioControllerGroup = _deviceControllerService.AllDeviceControllerViewModels
                                                            .FirstOrDefault(deviceGroup => deviceGroup.InterfaceType == typeof(BaseIOController));

            var deviceControllerViewModel = ioControllerGroup?.DeviceControllerViewModels
                                                              .FirstOrDefault(viewModel => viewModel.DeviceController == ioController);

            if (deviceControllerViewModel == null)
            {
                // If the IO controller is not listed as its own device, the scan controller that
                // owns it is used instead. Every view model in that group is cast to
                // BaseScanController.
                var scanControllerGroup = _deviceControllerService.AllDeviceControllerViewModels
                                                                  .FirstOrDefault(deviceGroup => deviceGroup.InterfaceType == typeof(BaseScanController));

                deviceControllerViewModel = scanControllerGroup?.DeviceControllerViewModels
                                                                .FirstOrDefault(viewModel => ((BaseScanController)viewModel.DeviceController).IOController == ioController);
            }

            if (deviceControllerViewModel == null)
            {
                // When neither group has a match, a view model is built just for this request.
                // IsConnected is a copy of the state at this moment.
                deviceControllerViewModel = new DeviceControllerViewModel()
                {
                    DeviceController = ioController,
                    IsDefault = false,
                    ShortLabel = ioController.PluginMetadata.ShortLabel,
                    IsConnected = ioController.IsConnected,
                };
            }

            _eventAggregator.GetEvent<ShowDeviceUIRequested>().Publish(deviceControllerViewModel);
        }

        #endregion
    }
}
