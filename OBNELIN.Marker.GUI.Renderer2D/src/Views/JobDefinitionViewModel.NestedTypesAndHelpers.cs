/*
 * Provides the helpers behind the job definition view's drag-and-drop and editing. Recursive walks
 * over the JobElementHolder tree refresh view-model commands, collect ancestors and multiply
 * parent model matrices together. Index helpers adjust positions when items are moved. Other
 * helpers rewrite vector graphics: arcs become ellipses, and ellipses and spiral filling offsets
 * are carried through a matrix. Text generator and recent-font settings are also kept here.
 * PolylinePointsConverter groups selected polyline points by their source command, giving one
 * converter per command and recording the pen that was in effect before that command.
 */
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.TextGenerator;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region Methods

        #region DropAndDrag

        /// <summary>
        /// A plain holder for the scan, scan head, laser, camera and distance sensor view models,
        /// with no logic of its own.
        /// </summary>
        public class DeviceCollectionViewModel
        {
            public ScanControllerViewModel ScanControllerViewModel { get; set; }
            public DeviceControllerViewModel ScanHead0ViewModel { get; set; }
            public DeviceControllerViewModel ScanHead1ViewModel { get; set; }
            public LaserControllerViewModel LaserControllerViewModel { get; set; }
            public DeviceControllerViewModel Camera0ViewModel { get; set; }
            public DeviceControllerViewModel Camera1ViewModel { get; set; }
            public DeviceControllerViewModel DistanceSensor0ViewModel { get; set; }
            public DeviceControllerViewModel DistanceSensor1ViewModel { get; set; }
        }

        /// <summary>
        /// This walks the whole subtree and refreshes the commands of every view model whose holder
        /// carries jobElement. The root match only looks at SelectedJobElementHolder keys.
        /// Child matches accept any key type.
        /// </summary>
        private void UpdateParentCommands(JobElementHolder parentJobElementHolder, BaseJobElement jobElement)
        {
            // The root holder is matched by reference, and only a map entry whose key is a
            // SelectedJobElementHolder can supply its view model.
            if (parentJobElementHolder.JobElement == jobElement)
            {
                // FirstOrDefault on the map yields a default pair with a null Value when nothing
                // matches, and the pattern test below then skips the refresh.
                BaseJobItemViewModel parentViewModel = _jobItemHolderService.JobItemHolderMap
                    .FirstOrDefault(x => x.Key is SelectedJobElementHolder && x.Key.JobElementHolder == parentJobElementHolder).Value;
                if (parentViewModel is JobElementHolderViewModel jehvm1) jehvm1.RefreshCommands();
            }

            // Each child is searched recursively before it is tested against jobElement. During
            // that call the child is also tested as a root, so a matching child can be refreshed
            // through both lookups.
            foreach (JobElementHolder childJobElementHolder in parentJobElementHolder.Children)
            {
                UpdateParentCommands(childJobElementHolder, jobElement);

                if (childJobElementHolder.JobElement == jobElement)
                {
                    BaseJobItemViewModel parentViewModel = _jobItemHolderService.JobItemHolderMap
                        .FirstOrDefault(x => x.Key.JobElementHolder == childJobElementHolder).Value;
                    if (parentViewModel is JobElementHolderViewModel jehvm2) jehvm2.RefreshCommands();
                }
            }
        }

        #region MyRegion

        /// <summary>
        /// Corrects drop indices when an item is moved. Within the same parent, moving down (target
        /// 4, source 1) decrements targetOffset, because removing the source first shifts later
        /// items up by one. Moving up or in place increments sourceOffset, because inserting ahead
        /// of the source pushes it down by one. Both changes build on the incoming value, while the
        /// other offset is reset to 0. Across different parents both offsets become 0.
        /// </summary>
        private static void ComputeOffsets(BaseJobItemViewModel sourceParentSelectableViewModel,
            BaseJobItemViewModel targetParentSelectableViewModel, int sourceIndex, int targetIndex, ref int sourceOffset, ref int targetOffset)
        {
            if (sourceParentSelectableViewModel == targetParentSelectableViewModel)
            {
                if (targetIndex > sourceIndex)
                {
                    sourceOffset = 0;
                    targetOffset--;
                }
                else
                {
                    sourceOffset++;
                    targetOffset = 0;
                }
            }
            else
            {
                sourceOffset = 0;
                targetOffset = 0;
            }
        }

        #endregion

        internal static void DecrementIndicesFrom(List<int> pathsIndices, int startIdx)
        {
            // Changes every entry from startIdx to the end, so [2,5,7] from 1 becomes [2,4,6]. A
            // startIdx at or past Count changes nothing.
            for (int i = startIdx; i < pathsIndices.Count; i++) pathsIndices[i]--;
        }

        internal static void IncrementIndicesFrom(List<int> pathsIndices, int startIdx)
        {
            for (int i = startIdx; i < pathsIndices.Count; i++) pathsIndices[i]++;
        }

        /// <summary>
        /// Appends the parents from nearest to root. An ancestor already in the list is not added
        /// again, but the climb still continues above it, so several calls can share one list
        /// without duplicates.
        /// </summary>
        internal static void CollectAncestors(JobElementHolder jeh, List<JobElementHolder> ancestorsList)
        {
            var parent = jeh.Parent;
            if (parent == null) return;
            if (!ancestorsList.Contains(parent))
            {
                ancestorsList.Add(parent);
            }

            CollectAncestors(parent, ancestorsList);
        }

        /// <summary>
        /// Compares by reference using a linear Contains for each element, and returns false when
        /// either list is empty.
        /// </summary>
        internal static bool ContainsAnyOf(List<JobElementHolder> elements, List<JobElementHolder> otherList)
        {
            foreach (var element in elements)
                if (otherList.Contains(element)) return true;
            return false;
        }

        /// <summary>
        /// Climbs to the root and left-multiplies each parent's ModelMatrix, so with parent P and
        /// grandparent G the result is G * P * trafo. The holder's own matrix is not included.
        /// </summary>
        internal static dmat4 GetAccumulatedParentTransformation(JobElementHolder jeh, dmat4 trafo)
        {
            var parent = jeh.Parent;
            if (parent == null) return trafo;

            trafo = parent.MarkableConfiguration.ModelMatrix * trafo;
            trafo = GetAccumulatedParentTransformation(parent, trafo);
            return trafo;
        }

        internal static EllipseToMetafileCommand ReplaceArcWithEllipse(VectorGraphicPath path, int pathIdx)
        {
            // The cast throws InvalidCastException if the command at pathIdx is not an arc.
            var arc = (ArcToMetafileCommand) path.Commands[pathIdx];
            // An ellipse with axes ratio 1 and orientation 0 takes the arc's center and segment
            // end points, and its sweep comes from the arc's angle.
            var ellipse = new EllipseToMetafileCommand
            {
                CenterPoint = arc.CenterPoint,
                SegmentEndPointPair = (arc.SegmentEndPointPair.Item1, arc.SegmentEndPointPair.Item2),
                AxesRatio = 1d,
                SweepAngle = arc.Angle,
                OrientationAngle = 0d
            };
            // Removing and then inserting at the same index keeps the new ellipse in the arc's
            // place within the path.
            path.RemoveMetafileCommandAt(pathIdx);
            path.InsertMetafileCommand(pathIdx, ellipse);
            return ellipse;
        }

        internal static void TransformEllipse(VectorGraphicPath path, int pathIdx, dmat4 jehTrafo)
        {
            var ellipse = (EllipseToMetafileCommand) path.Commands[pathIdx];
            // Only the axes ratio, sweep angle and orientation are copied back from the
            // transformed result. The center and segment end points of the command in the path are
            // left as they were.
            var transformed = EllipseArithmetic.TransformEllipseToMetafileCommand(ellipse, jehTrafo, false);
            ellipse.AxesRatio = transformed.AxesRatio;
            ellipse.SweepAngle = transformed.SweepAngle;
            ellipse.OrientationAngle = transformed.OrientationAngle;
        }

        internal static void TransferFillingProfiles(VectorGraphicEngine sourceVge, dmat4 correctedJehTrafo,
            VectorGraphicLayer targetLayer)
        {
            // Every profile is handed to the target layer. Only spiral profiles are altered first.
            foreach (BaseFillingProfile fillingProfile in sourceVge.FillingManager.FillingProfiles)
            {
                if (fillingProfile is SpiralFillingProfile spiralFillingProfile)
                {
                    // The offset is treated as a point with w = 1, so the translation part of the
                    // matrix applies to it as well.
                    var offset = new dvec4(spiralFillingProfile.Offset.x, spiralFillingProfile.Offset.y, 0d, 1d);
                    offset = correctedJehTrafo * offset;
                    // The offset is written back onto the source profile object itself, and that
                    // same object is then passed to AddFilling.
                    spiralFillingProfile.Offset = new dvec2(offset.x, offset.y);
                }

                targetLayer.FillingManager.AddFilling(fillingProfile);
            }
        }

        private JobStatisticView CreateJobStatisticView(JobElementStatistics jobElementStatistic)
        {
            // Invoke resolves the view synchronously on the UI thread. When Dispatcher is null the
            // result is null.
            JobStatisticView statisticView = Application.Current.Dispatcher?.Invoke(() => _container.Resolve<JobStatisticView>());
            // BeginInvoke only queues the statistics assignment, so the returned view may not have
            // its statistics yet when the caller receives it.
            Application.Current.Dispatcher?.BeginInvoke(new Action(() =>
            {
                statisticView?.SetJobElementStatistics(jobElementStatistic);
            }));
            return statisticView;
        }

        private void SetTextGenerator(TextGeneratorType type, VectorGraphicTextLayer textLayer)
        {
            // Leaves an existing generator of the same type in place, keeping its settings. Asking
            // for None when Source is already null falls through to the None case, because a null
            // Type never equals None.
            if (textLayer.Source?.Type == type) return;

            // A type with no case here leaves Source unchanged.
            switch (type)
            {
                case TextGeneratorType.File:
                    textLayer.Source = new FileTextGenerator();
                    break;
                case TextGeneratorType.Date:
                    textLayer.Source = new DateTextGenerator();
                    break;
                case TextGeneratorType.IncrementalNumber:
                    textLayer.Source = new IncrementalNumber();
                    break;
                case TextGeneratorType.Custom:
                    textLayer.Source = new CustomTextGenerator();
                    break;
                case TextGeneratorType.None:
                    textLayer.Source = null;
                    break;
            }
        }

        private void UpdateLastUsedFonts(VectorGraphicTextLayer textLayer)
        {
            // Loads the user-level "Shared" configuration, or starts a fresh one when the load
            // returns null. The whole configuration is saved back afterwards.
            var sharedConfiguration = _markerAPI.ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared",
                                          ConfigurationLevel.User, null, true) ?? new SharedConfiguration();
            IList<string> lastUsedFonts = textLayer.FontInformation.Type == FontType.TrueType
                ? sharedConfiguration.LastUsedTrueTypeFonts
                : sharedConfiguration.LastUsedStrokeFonts;
            // Removing before inserting keeps each family name once and moves it to the front.
            // Using C on [A,B,C,D,E] gives [C,A,B,D,E].
            lastUsedFonts.Remove(textLayer.FontInformation.FamilyName);
            lastUsedFonts.Insert(0, textLayer.FontInformation.FamilyName);
            // Only index 5 is removed. Adding F to [A,B,C,D,E] gives six entries, which are cut
            // back to [F,A,B,C,D].
            if (lastUsedFonts.Count > 5) lastUsedFonts.RemoveAt(5);
            _markerAPI.ConfigurationManager.SaveConfiguration<SharedConfiguration>(sharedConfiguration, "Shared",
                ConfigurationLevel.User, null, true);
        }

        private static JobElementHolderViewModel FindJobElementHolderViewModel(
            IEnumerable<JobElementHolderViewModel> vieModels, JobElementHolder jobElementHolder)
        {
            foreach (var viewModel in vieModels)
            {
                // The search is depth-first and returns the first view model whose holder matches
                // jobElementHolder, or null if none does.
                if (viewModel.JobElementHolder == jobElementHolder) return viewModel;
                // The whole subtree of the current view model is searched before its next sibling.
                // A null result means the holder is not below it.
                var childViewModel = FindJobElementHolderViewModel(viewModel.ChildJobElementHolderViewModels, jobElementHolder);
                if (childViewModel != null) return childViewModel;
            }

            return null;
        }

        private partial class PolylinePointsConverter
        {
            /// <summary>
            /// For each selected item on the last point of its command, checks whether the next
            /// command is a polyline whose point 0 is selected. If so, it adds a selection of that
            /// polyline with PointIndex -1, the value AddSelectedPointIndex treats as the path's
            /// first point. These items are gathered separately and appended after the loop, so
            /// selectedItems is not changed while it is being enumerated.
            /// </summary>
            internal static void CheckIfPolylineStartPointShouldBeSelected(
                List<MetafileCommandViewModel> selectedCmdViewModels,
                List<SelectedMetafileCommand> selectedItems)
            {
                var addedItems = new List<SelectedMetafileCommand>();
                foreach (var item in selectedItems)
                {
                    var vgeItem = item.VectorGraphicElement;
                    var isLastPointSelected = CheckIfLastPointSelected(item);
                    if (isLastPointSelected)
                    {
                        var isNextLineFirstPointOfPath =
                            CheckIfNextPolylinesFirstPointSelected(selectedCmdViewModels, vgeItem,
                                selectedItems, out var succLine);
                        if (isNextLineFirstPointOfPath)
                        {
                            var newItem = new SelectedMetafileCommand()
                            {
                                VectorGraphicElement = succLine,
                                PointIndex = -1
                            };
                            addedItems.Add(newItem);
                        }
                    }
                }

                selectedItems.AddRange(addedItems);
            }

            private static bool CheckIfLastPointSelected(SelectedMetafileCommand item)
            {
                var cmd = item.VectorGraphicElement;
                var isLastPointSelected = false;
                // The last point index depends on the command type. Arcs, ellipses and quadratic
                // curves end at 1, cubic curves at 2, and a polyline at Count - 1 (3 for four
                // points). Any other command type gives false.
                switch (cmd)
                {
                    case ArcToMetafileCommand _:
                        isLastPointSelected = item.PointIndex == 1;
                        break;
                    case CubicCurveToMetafileCommand _:
                        isLastPointSelected = item.PointIndex == 2;
                        break;
                    case EllipseToMetafileCommand _:
                        isLastPointSelected = item.PointIndex == 1;
                        break;
                    case PolyLineMetafileCommand pll:
                        isLastPointSelected = item.PointIndex == pll.Points.Count - 1;
                        break;
                    case QuadraticCurveToMetafileCommand _:
                        isLastPointSelected = item.PointIndex == 1;
                        break;
                }

                return isLastPointSelected;
            }

            private static bool CheckIfNextPolylinesFirstPointSelected(List<MetafileCommandViewModel> cvms,
                BaseMetafileCommand cmd,
                List<SelectedMetafileCommand> selectedItems,
                out PolyLineMetafileCommand succLine)
            {
                var cmdViewModel = GetCommandViewModel(cvms, cmd);
                var cmdViewModelParent = (PathViewModel) cmdViewModel?.Parent;
                var path = cmdViewModelParent?.Item.VectorGraphicElement;
                // Asks the containing path for the command after cmd, passing the
                // SetPenMetafileCommand type.
                var succOfPath = path.GetSuccessor(cmd, typeof(SetPenMetafileCommand));
                succLine = null;
                var isSucceedingLine = succOfPath is PolyLineMetafileCommand;
                if (isSucceedingLine)
                {
                    // succLine is assigned whenever the successor is a polyline, even if false is
                    // returned later because its first point is not selected.
                    succLine = (PolyLineMetafileCommand) succOfPath;
                    foreach (var selected in selectedItems)
                    {
                        var vgeSelected = selected.VectorGraphicElement;
                        var isCmdInSelection = vgeSelected == succLine;
                        if (isCmdInSelection)
                        {
                            var isFirstPointSelected = selected.PointIndex == 0;
                            if (isFirstPointSelected) return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// The readonly fields are set only in the constructor from the command view model's
            /// parent chain, which runs command to path to layer.
            /// </summary>
            private readonly PathViewModel _pathViewModel;
            private readonly MetafileCommandViewModel _cmdViewModel;
            private readonly VectorGraphicLayer _layer;
            private readonly LayerViewModel _layerViewModel;
            /// <summary>
            /// Point indices for _srcCmd in the order they were added, which may include -1 for the
            /// path's first point.
            /// </summary>
            private readonly List<int> _selectedPointIndices;
            private readonly int _indexOfPathInLayer;
            private readonly int _oldPen;
            private readonly int _newPen;

            private VectorGraphicPath _orgPath;
            private VectorGraphicPath _clonedPath;
            private BaseMetafileCommand _srcCmd;
            private int _indexOfCmdInPath;

            /// <summary>
            /// Set once -1 has been added. PutPointIndexIntoResponsibleConverter checks it so that
            /// -1 is not added to an existing converter twice.
            /// </summary>
            private bool _isFirstPointOfPathSelected = false;
            private int _penAfterJoin = 0;
            private int _oldBorderIdx = -1;
            private List<PolylinePart> _polylineParts;

            /// <summary>
            /// Becomes true as soon as any index has been added, -1 included.
            /// </summary>
            private bool HasSomethingToConvert => _selectedPointIndices.Count > 0;

            /// <summary>
            /// With a null cmdViewModel the null-conditionals leave the path, layer and view models
            /// null and both indices at -1. An index is also -1 when the view model is not found in
            /// its parent's list.
            /// </summary>
            private PolylinePointsConverter(BaseMetafileCommand cmd,
                MetafileCommandViewModel cmdViewModel, int oldPen = 0, int newPen = 0)
            {
                _cmdViewModel = cmdViewModel;
                _srcCmd = cmd;
                _pathViewModel = (PathViewModel) _cmdViewModel?.Parent;
                _clonedPath = _pathViewModel?.Item.VectorGraphicElement;
                _layerViewModel = (LayerViewModel) _pathViewModel?.Parent;
                _layer = _layerViewModel?.Item.VectorGraphicElement;
                _indexOfCmdInPath = _pathViewModel?.MetafileCommands.IndexOf(_cmdViewModel) ?? -1;
                _indexOfPathInLayer = _layerViewModel?.Paths.IndexOf(_pathViewModel) ?? -1;
                _selectedPointIndices = new List<int>();
                _oldPen = oldPen;
                _newPen = newPen;
            }

            private void AddSelectedPointIndex(int pointIndex)
            {
                _selectedPointIndices.Add(pointIndex);
                if (pointIndex == -1) _isFirstPointOfPathSelected = true;
            }

            /// <summary>
            /// Only polyline selections are handled, and other commands return at once. A converter
            /// whose _srcCmd is the same instance receives the point. Otherwise a new converter is
            /// created with the pen from GetOldPen. A new converter gets -1 before the point index
            /// when the command starts a selected path, whereas an existing converter gets it after
            /// the point.
            /// </summary>
            internal static void PutPointIndexIntoResponsibleConverter(List<PathViewModel> selectedPathViewModels,
                List<MetafileCommandViewModel> selectedCmdViewModels,
                SelectedMetafileCommand selectedItem, int newPen,
                List<PolylinePointsConverter> converterList)
            {
                var vgeItem = selectedItem.VectorGraphicElement;
                var isPolyline = vgeItem is PolyLineMetafileCommand;
                if (!isPolyline) return;

                var srcCmd = (PolyLineMetafileCommand) selectedItem.VectorGraphicElement;
                var cmdExists = false;
                foreach (var converter in converterList)
                {
                    var cmdOfConverter = converter._srcCmd;
                    if (cmdOfConverter == srcCmd)
                    {
                        converter.AddSelectedPointIndex(selectedItem.PointIndex);
                        var isStartPointOfPathSelected =
                            CheckIfPathStartPointIsSelected(srcCmd, selectedPathViewModels, selectedCmdViewModels);
                        if (isStartPointOfPathSelected && !converter._isFirstPointOfPathSelected)
                            converter.AddSelectedPointIndex(-1);
                        cmdExists = true;
                        break;
                    }
                }

                if (!cmdExists)
                {
                    var cmdViewModel = GetCommandViewModel(selectedCmdViewModels, srcCmd);
                    var oldPenOfPolyline = GetOldPen(cmdViewModel);
                    var newConverter = new PolylinePointsConverter(srcCmd, cmdViewModel,
                        oldPenOfPolyline, newPen);
                    var isStartPointOfPathSelected =
                        CheckIfPathStartPointIsSelected(srcCmd, selectedPathViewModels, selectedCmdViewModels);
                    if (isStartPointOfPathSelected) newConverter.AddSelectedPointIndex(-1);
                    newConverter.AddSelectedPointIndex(selectedItem.PointIndex);
                    converterList.Add(newConverter);
                }
            }

            /// <summary>
            /// Returns the first view model whose element is the same instance as sourceCmd, or
            /// null if there is none.
            /// </summary>
            internal static MetafileCommandViewModel GetCommandViewModel(List<MetafileCommandViewModel> cmdViewModels,
                BaseMetafileCommand sourceCmd)
            {
                MetafileCommandViewModel cmdViewModel = null;
                foreach (MetafileCommandViewModel viewModel in cmdViewModels)
                {
                    var vgeItem = viewModel.Item.VectorGraphicElement;
                    if (vgeItem == sourceCmd)
                    {
                        cmdViewModel = viewModel;
                        break;
                    }
                }

                return cmdViewModel;
            }

            /// <summary>
            /// True only when cmd's path view model is among the selected path view models and cmd
            /// is that path's first command. An unknown command gives false.
            /// </summary>
            private static bool CheckIfPathStartPointIsSelected(BaseMetafileCommand cmd,
                List<PathViewModel> pathViewModels,
                List<MetafileCommandViewModel> cmdViewModels)
            {
                var cmdViewModel = GetCommandViewModel(cmdViewModels, cmd);
                if (cmdViewModel == null) return false;
                var cmdViewModelParent = (PathViewModel) cmdViewModel.Parent;
                var path = cmdViewModelParent.Item.VectorGraphicElement;
                var pathIsSelected = false;
                var isCommandTheStartCmdOfSelectedPath = false;
                foreach (var pathViewModel in pathViewModels)
                {
                    if (pathViewModel == cmdViewModelParent)
                    {
                        pathIsSelected = true;
                        break;
                    }
                }

                if (pathIsSelected) isCommandTheStartCmdOfSelectedPath = path.Commands[0] == cmd;
                return isCommandTheStartCmdOfSelectedPath;
            }

            private static int GetOldPen(MetafileCommandViewModel cmdViewModel)
            {
                PathViewModel pvm = (PathViewModel) cmdViewModel.Parent;

                VectorGraphicPath path = pvm.Item.VectorGraphicElement;
                VectorGraphicLayer parent = ((LayerViewModel) pvm.Parent).Item.VectorGraphicElement;

                // The default is the negated inherited pen, taken from the path, then the layer,
                // then the job element. With the path pen null and the layer pen 3, the result is
                // -3.
                var oldPen = -(path.PenNumber ?? parent.PenNumber ??
                               ((BaseMarkableVectorGraphic) cmdViewModel
                                       .JobElementHolderViewModel
                                       .JobElementHolder.JobElement)
                               .PenNumber);
                // The last SetPen command before the polyline replaces the default with its own,
                // non-negated number. If SetPen 5 precedes it, the result is 5.
                foreach (var vgeItem in path.Commands)
                {
                    if (vgeItem is SetPenMetafileCommand setPenCmd) oldPen = setPenCmd.PenNumber;
                    if (vgeItem == cmdViewModel.Item.VectorGraphicElement)
                    {
                        // We found out what the previous pen number was
                        break;
                    }
                }

                return oldPen;
            }
        }

        #endregion
/// <summary>
        /// The drag info wrapper.
        /// </summary>
        internal class DragInfoWrapper
        {
            #region Public Properties

            /// <summary>
            /// The job element carried by a drag, with Content holding whatever else travels with
            /// it.
            /// </summary>
            public BaseJobElement JobElement { get; set; }

            public object Content { get; set; }

            #endregion
        }

        #endregion
    }
}
