/*
 * Pastes copied job items into the job tree, splits selected job elements along a plane, and
 * exposes the permission, selection and job-derived properties and commands that the tree view
 * binds to. Pasting and splitting follow the same sequence. They first publish
 * SuspendRenderChangedEvent(true). They then collect every change as a memento in one list and
 * register that list with _mementoService as a single compound undo step. Finally they re-enable
 * rendering and publish RefreshWorkspaceEvent. CanPasteToSelectedItem checks the same
 * clipboard/selection type pairings that PasteJobItem branches on. Most selection properties are
 * live queries over _jobItemHolderService, recomputed on every read.
 */
#nullable enable

using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region Paste
        /// <summary>
        /// Handle paste, without undo/redo
        /// </summary>
        private void PasteJobItem(Nullable<dvec3> position = null)
        {
            // This flag is to read job definition during paste operation.
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // Every insertion below adds its memento here, so the whole paste is undone as one
            // step when the list is registered after the branches.
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            // ToList takes a snapshot, because SelectedJobItems is a live query over the holder
            // map and the insertions below may change that map.
            var selectedItems = SelectedJobItems.ToList();
            // The clipboard's common type chooses the branch. If it matches none of the four,
            // nothing is inserted and an empty memento list is still passed on.
            Type clipboardCommonType = GetListItemCommonType(_jobItemClipboards, checkDeeper: false);

            // A set, so the same item cannot be handed to DoSelectItems twice.
            var newItems = new HashSet<BaseSelectedJobItem>();
            if (clipboardCommonType == typeof(JobElementHolderViewModel))
            {
                // The clipboard entries themselves are not inserted; JobElementManager produces
                // new holders from them, so the clipboard can be pasted again.
                var jobElementHolders = _jobItemClipboards.Cast<JobElementHolderViewModel>().Select(x => x.JobElementHolder).ToList();
                var newJobElems = _markerAPI.JobElementManager.Clone(jobElementHolders);

                foreach (var jobElementHolder in newJobElems)
                {
                    // Runs before the move and insert, so the clone carries its renewed ID when it
                    // enters the tree.
                    RenewJobElementID(jobElementHolder);
                    
                    // if a position is given, move the clone there
                    if (position != null) jobElementHolder.MoveTo((dvec3)position);

                    // automatically resolve where it should paste
                    var insert = SmartInsertJobElement(jobElementHolder, true, true, mementos);
                    // SmartInsertJobElement chooses the insertion point itself and adds its own
                    // mementos to the shared list; only the returned Item is kept, for selection.
                    newItems.Add(insert.Item);
                }
            }
            else if (clipboardCommonType == typeof(LayerViewModel))
            {
                var layerVMs = _jobItemClipboards.Cast<LayerViewModel>().ToList();
                var newLayers = _markerAPI.JobElementManager.CloneLayers(layerVMs.Select(x => x.Item.VectorGraphicElement));

                foreach (var newLayer in newLayers)
                {
                    // paste only on PBVG or layer level
                    if (selectedItems.First() is JobElementHolderViewModel jobElementHolderVM && jobElementHolderVM.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic)
                    {
                        // When a holder is selected, layers are appended. Layers.Count is read
                        // again on every iteration, so with 3 existing layers, two pasted layers
                        // get indices 3 and then 4 if each insert grows the list.
                        var pasteIndex = jobElementHolderVM.Layers.Count;
                        var addedLayer = DoInsertLayer(jobElementHolderVM, pasteIndex, newLayer);
                        mementos.Add(CreateAddLayerMemento(addedLayer, pasteIndex, true));
                        newItems.Add(addedLayer.Item);
                    }
                    else
                    {
                        // This cast relies on CanPasteToSelectedItem, which allows only a holder
                        // selection or a layer selection for a layer clipboard.
                        var layerVM = (LayerViewModel)selectedItems.First();
                        // Only the index is used. The pasted layer goes to the selected layer's
                        // own index in the selected layer's holder, and every layer in the
                        // clipboard receives that same index.
                        var (parentVM, index) = GetParent(layerVM);
                        var pasteIndex = index;
                        var addedLayer = DoInsertLayer(layerVM.JobElementHolderViewModel, pasteIndex, newLayer);
                        mementos.Add(CreateAddLayerMemento(addedLayer, pasteIndex, true));
                        newItems.Add(addedLayer.Item);
                    }
                }
            }
            else if (clipboardCommonType == typeof(PathViewModel))
            {
                var pathsVMs = _jobItemClipboards.Cast<PathViewModel>().ToList();
                var newPaths = _markerAPI.JobElementManager.ClonePaths(pathsVMs.Select(x => x.Item.VectorGraphicElement));

                foreach (var newPath in newPaths)
                {
                    // paste on layer
                    if (selectedItems.First() is LayerViewModel layerVM)
                    {
                        // A selected layer gets the paths appended, with Paths.Count re-read for
                        // each path.
                        var pasteIndex = layerVM.Paths.Count;
                        var addedPath = DoInsertPath(layerVM, pasteIndex, newPath);
                        mementos.Add(CreateAddPathMemento(addedPath, pasteIndex, true));
                        newItems.Add(addedPath.Item);
                    }
                    // paste at cursor position
                    else
                    {
                        // Otherwise the selection must be a path, per CanPasteToSelectedItem. Each
                        // new path uses the selected path's index within its parent layer.
                        var pathVM = (PathViewModel)selectedItems.First();
                        var (parentVM, index) = GetParent(pathVM);
                        var pasteIndex = index;
                        var addedPath = DoInsertPath((LayerViewModel)pathVM.Parent, pasteIndex, newPath);
                        mementos.Add(CreateAddPathMemento(addedPath, pasteIndex, true));
                        newItems.Add(addedPath.Item);
                    }
                }
            }
            else if (clipboardCommonType == typeof(MetafileCommandViewModel))
            {
                var metaCmdVMs = _jobItemClipboards.Cast<MetafileCommandViewModel>().ToList();
                var newMetaCmds = _markerAPI.JobElementManager.CloneMetafileCommands(metaCmdVMs.Select(x => x.Item.VectorGraphicElement));

                foreach (var newMetaCmd in newMetaCmds)
                {
                    // paste on path
                    if (selectedItems.First() is PathViewModel pathVM)
                    {
                        // A selected path gets the metafile commands appended at its current
                        // MetafileCommands.Count.
                        var pasteIndex = pathVM.MetafileCommands.Count;
                        var addedMetaCmdVM = DoInsertMetafileCommand(pathVM, pasteIndex, newMetaCmd);
                        mementos.Add(CreateAddMetafileCommandMemento(addedMetaCmdVM, pasteIndex, true));
                        newItems.Add(addedMetaCmdVM.Item);
                    }
                    // paste at cursor position
                    else
                    {
                        // Otherwise the selection must be a metafile command. Each new command
                        // uses that command's index in its parent path, which the cast on the next
                        // lines assumes is a PathViewModel.
                        var metaCmdVM = (MetafileCommandViewModel)selectedItems.First();
                        var (parentVM, index) = GetParent(metaCmdVM);
                        var pasteIndex = index;
                        var addedMetaCmdVM = DoInsertMetafileCommand((PathViewModel)metaCmdVM.Parent, pasteIndex, newMetaCmd);
                        mementos.Add(CreateAddMetafileCommandMemento(addedMetaCmdVM, pasteIndex, true));
                        newItems.Add(addedMetaCmdVM.Item);
                    }
                }
            }

            // Registered as one compound named "paste", so a single undo removes all pasted items
            // together.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "paste");

            // The new items become the selection, so a following copy or delete acts on what was
            // just pasted.
            DoSelectItems(newItems);

            // Reset
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            // The workspace is refreshed only after rendering is resumed, so it draws the final
            // state once.
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        /// <summary>
        /// Returns false when the clipboard is empty or editing is not allowed, which includes the
        /// active job being among the running jobs. Otherwise the answer depends on the clipboard's
        /// common type and the selection's common type. For example, a layer clipboard with a
        /// selected holder whose element is a BaseMarkablePersistentVectorGraphic gives true; a
        /// bitmap holder gives false.
        /// </summary>
        private bool CanPasteToSelectedItem()
        {
            if (_jobItemClipboards.Count == 0 || !HasUserEditJobsPermission) return false;

            var clipboardCommonType = GetListItemCommonType(_jobItemClipboards, checkDeeper: false);
            var commonType = GetListItemCommonType(SelectedJobItems, checkDeeper: false);

            // A holder clipboard also accepts a null common type, which the comment below ties to
            // having nothing selected.
            if (clipboardCommonType == typeof(JobElementHolderViewModel))
            {
                // selected jobs can be null/none or JobElementHolderViewModel (delete > copy > create new app copy > paste)
                if (commonType == null || commonType == typeof(JobElementHolderViewModel))
                {
                    return true;
                }
            }
            else if (clipboardCommonType == typeof(LayerViewModel))
            {
                // paste only on PBVG or layer level
                if (commonType != null && commonType == typeof(JobElementHolderViewModel) && SelectedJobItems.First().JobElementHolderViewModel.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic ||
                    commonType == typeof(LayerViewModel))
                {
                    return true;
                }
            }
            else if (clipboardCommonType == typeof(PathViewModel))
            {
                // paste only layer or paths (below selected path)
                if (commonType == typeof(LayerViewModel) || commonType == typeof(PathViewModel))
                {
                    return true;
                }
            }
            else if (clipboardCommonType == typeof(MetafileCommandViewModel))
            {
                // paste only paths
                if (commonType == typeof(PathViewModel) || commonType == typeof(MetafileCommandViewModel))
                {
                    return true;
                }
            }

            // Reached for any clipboard type not handled above and for any disallowed selection.
            return false;
        }
        #endregion

        #region split
        /// <summary>
        /// The three vectors are passed unchanged to each element's SplitAtPlane, together with the
        /// holder's model matrix.
        /// </summary>
        private void SplitAtPlane((dvec3, dvec3, dvec3) args)
        {
            // This list holds both the deletions and the re-insertions, so the split is undone as
            // one step.
            IList<IMemento<JobDefinition>> mementos = new List<IMemento<JobDefinition>>();

            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(true);

            // copy as elements will be deleted
            var jobElementHolders = _jobDefinitionService.SelectedItems.OfType<SelectedJobElementHolder>().ToList();

            // Remove any selection
            DeleteJobElement(SelectedJobItems.ToList(), mementos);

            // insert items back at old position with a history compound
            foreach(var jobElementHolder in jobElementHolders)
            {
                // only restricted to MarkableJobElement
                if (jobElementHolder.JobElementHolder.JobElement is not BaseMarkableJobElement originalJobElement) continue;
     
                // currently assume there is only one appropriate plugin type available
                var pluginMap = _markerAPI.PluginManager.GetPluginMap();
                // Vector elements are looked up under BaseMarkableVectorGraphic; all other
                // elements are looked up under BaseMarkableBitmapGraphic.
                var type = jobElementHolder.JobElementHolder.JobElement is BaseMarkableVectorGraphic ? typeof(BaseMarkableVectorGraphic) : typeof(BaseMarkableBitmapGraphic);
                var baseSplitType = jobElementHolder.JobElementHolder.JobElement is BaseMarkableVectorGraphic ? typeof(BaseMarkablePersistentVectorGraphic) : typeof(BaseMarkableBitmapGraphic);
                // Takes the first registered plugin type that derives from the chosen base.
                // FirstOrDefault yields null if none qualifies.
                var splitType = pluginMap[type].Keys.FirstOrDefault(x => baseSplitType.IsAssignableFrom(x));

                (var origSplitPositive, var origSplitNegative) = originalJobElement.SplitAtPlane(() =>
                            CreateDefaultNewInstanceFromeType(splitType), args.Item1, args.Item2, args.Item3, jobElementHolder.JobElementHolder.MarkableConfiguration.ModelMatrix);

                // only iterate available halves
                var splitHalves = new List<BaseMarkableJobElement>(2) { origSplitPositive, origSplitNegative };
                foreach (var item in splitHalves)
                {
                    // A null half is skipped, so a split that returns only one half inserts a
                    // single holder.
                    if (item is null) continue; // continue incase either can be null
                    var newJobElementHolder = new JobElementHolder();
                    newJobElementHolder.SetJobElement(item);
                    // Each half receives a new holder with the original holder's configuration
                    // copied onto it.
                    newJobElementHolder.CopyConfigurationFrom(jobElementHolder.JobElementHolder);
                    SmartInsertJobElement(newJobElementHolder, false, true, mementos);
                }
            }

            // Registered as the compound "Split job element": one undo brings back the deleted
            // originals and removes the inserted halves.
            _mementoService.AddCompoundMemento(UndoRedoManager, mementos, "Split job element");
            _eventAggregator.GetEvent<SuspendRenderChangedEvent>().Publish(false);
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }
        #endregion

        #region Support methods
        public bool HasUserEditJobsPermission
        {
            get
            {
                // True only when the stored flag is set and no running job refers to the active
                // job definition; FirstOrDefault(...)?.JobDefinition is null exactly when no
                // running job matches.
                return _hasUserEditJobsPermission && _jobDefinitionService.RunningJobs.FirstOrDefault(x => x.JobDefinition == _jobDefinitionService.ActiveJobDefinition)?.JobDefinition == null;
            }
            set
            {
                SetProperty(ref _hasUserEditJobsPermission, value);
                // Reads the getter rather than the stored value, so the context menu is hidden
                // when the active job is running, even if value is true.
                ContextMenuVisibility = HasUserEditJobsPermission ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public bool HasUserEditPensPermission
        {
            get => _hasUserEditPensPermission;
            set => SetProperty(ref _hasUserEditPensPermission, value);
        }

        public Visibility ContextMenuVisibility
        {
            get => _contextMenuVisibility;
            set => SetProperty(ref _contextMenuVisibility, value);
        }

        public ObrotorDialogService DialogService { get; }

        /// <summary>
        /// Null when no job definition is active; the properties below guard against that with ?.
        /// or explicit checks.
        /// </summary>
        private JobDefinition JobDefinition => _jobDefinitionService.ActiveJobDefinition;

        public string JobDefinitionLabel => JobDefinition?.Label;

        public bool SuppressSelectItem { get; private set; }

        public ObservableCollection<JobElementHolderViewModel> JobElementHolderViewModels { get; }

        /// <summary>
        /// Evaluated again on every enumeration, so each Count, Any or All below walks the whole
        /// holder map.
        /// </summary>
        public IEnumerable<BaseJobItemViewModel> SelectedJobItems => _jobItemHolderService.JobItemHolderMap.Values.Where(x => x.IsSelected);

        public bool HasSingleSelection => SelectedJobItems.Count() == 1;

        /// <summary>
        /// Counts only holders whose element is a BaseMarkableJobElement, so at least two such
        /// holders must be selected.
        /// </summary>
        public bool HasMultipleCommonSelection => SelectedJobItems.Count(x => x is JobElementHolderViewModel jvm && jvm.JobElementHolder.JobElement is BaseMarkableJobElement) > 1;

        public bool HasMultipleCommonLaserOnMetafileSelection
        {
            get
            {
                // This early return matters, because the All check below would return true for an
                // empty selection.
                if (!SelectedJobItems.Any()) return false;

                // allow if anything other than a metafile command is selected
                if (SelectedJobItems.Any(x => x is not MetafileCommandViewModel)) return true;

                // Reached only when every selected item is a metafile command; all of them must be
                // LaserOnMetafileCommand.
                return SelectedJobItems.All(x =>
                    x is MetafileCommandViewModel vm && vm.Item.VectorGraphicElement is LaserOnMetafileCommand);
            }
        }

        public bool HasMultipleJobElementHolderSelection => SelectedJobItems.Count(x => x is JobElementHolderViewModel) > 1;

        /// <summary>
        /// All over an empty selection gives true, so this also holds when nothing is selected.
        /// </summary>
        public bool HasOnlyJobElementHolderSelection => SelectedJobItems.All(x => x is JobElementHolderViewModel);

        /// <summary>
        /// Root means the holder has no parent; like the check above, this is true for an empty
        /// selection.
        /// </summary>
        public bool HasRootSelection => SelectedJobItems.All(x => x is JobElementHolderViewModel && x.JobElementHolderViewModel.JobElementHolder.Parent is null);

        public bool HasCommonResolvedPenSet => DoHasCommonResolvedPenSet();

        public Visibility GroupMenuItemVisibility =>
            SelectedJobItems.Where(x => x.JobElementHolderViewModel.Parent is not null).Select(x => x).ToList().Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        public bool HasTemplate { get; set; }

        public IList<DeviceCollectionViewModel> DeviceControllerViewModels => GetDeviceControllerViewModels();

        /// <summary>
        /// SingleMark shows Resume or Enabled depending on the trigger profile's
        /// ShouldResumePostition. Endless shows its enum resource. Any other mode, or no active
        /// job, falls to Disabled, and ?? also uses Disabled if the chosen resource is null.
        /// </summary>
        public string MotfEnabled =>
            (JobDefinition?.MarkOnTheFlyMode) switch
            {
                MarkOnTheFlyMode.SingleMark =>
                   JobDefinition.MarkOnTheFlyTriggerProfile.ShouldResumePostition ? OBNELIN.Marker.GUI.Common.Properties.GUIResources.Resume : OBNELIN.Marker.GUI.Common.Properties.GUIResources.Enabled,
                MarkOnTheFlyMode.Endless => OBNELIN.Marker.Assets.Enums.OBNELIN_Marker_Profile_Model_MarkOnTheFlyMode___Endless,
                _ => OBNELIN.Marker.GUI.Common.Properties.GUIResources.Disabled,
            } ?? OBNELIN.Marker.GUI.Common.Properties.GUIResources.Disabled;


        public string WorkspaceConfiguration
        {
            get
            {
                // A null, empty or whitespace configuration is shown as the WorkspaceConfigNone
                // text.
                if (JobDefinition != null && !string.IsNullOrWhiteSpace(JobDefinition.WorkspaceConfiguration))
                    return JobDefinition.WorkspaceConfiguration;
                return GUIResources.WorkspaceConfigNone;
            }
        }

        /// <summary>
        /// No active job shows "1", a repeating job shows "∞", and otherwise the job's Executions
        /// value is shown as text.
        /// </summary>
        public string Executions => JobDefinition != null ? !JobDefinition.Repeat ? JobDefinition?.Executions.ToString() : "∞" : "1";

        public PenSet StoredPenSet => JobDefinition?.StoredPenSet;

        /// <summary>
        /// The link is detected by matching the stored pen set's ID against the system pen set view
        /// models.
        /// </summary>
        public bool HasLinkToSystemPenSet => _systemPenSetService.PenSetViewModels.FirstOrDefault(x => x.PenSet.ID == StoredPenSet?.ID) != null;

        public bool IsRootSelected
        {
            get => _isRootSelected;
            set => SetProperty(ref _isRootSelected, value);
        }

        public Action FocusTreeDelegate { get; set; }

        public Action<bool> SetSelectedItemsDelegate { get; set; }

        public Action<BaseJobItemViewModel> SetLastSelectedItemsDelegate { get; set; }

        internal string IconPath { get; set; }

        public double SortAngle
        {
            get => _sortAngle;
            set => SetProperty(ref _sortAngle, value);
        }

        public ICommand ShowDeviceUICommand { get; }

        public ICommand DeleteControlCommand { get; }

        public ICommand DeleteCommandCommand { get; }

        public ICommand SetPathStartCommand { get; }

        public ICommand RenameJobElementCommand { get; }

        public ICommand GroupCommand { get; }

        public ICommand UngroupCommand { get; }

        public ICommand SaveAsTemplateCommand { get; }

        public ICommand ProjectVectorGraphicCommand { get; }

        public ICommand ExportAsCommand { get; }

        public ICommand SelectRootCommand { get; }

        public ICommand AddMetafileCommandCommand { get; }

        public ICommand SplitLayerOrPathCommand { get; }

        public ICommand ExtractLayerOrPathIntoOneCommand { get; }

        public ICommand ExtractLayerOrPathIntoMultipleCommand { get; }

        public ICommand ExtractLayersAsNewCommand { get; }

        public ICommand CollapseAllCommand { get; }

        public ICommand ExpandAllCommand { get; }

        public ICommand ViewAllCommand { get; }

        public ICommand LockAllCommand { get; }

        public ICommand ReverseVectorGraphicOrderCommand { get; }

        public ICommand ReverseLayerOrderCommand { get; }

        public ICommand ReverseCommandOrderCommand { get; }

        public ICommand ReverseJobElementOrderCommand { get; }

        public ICommand SelectNextPointCommand { get; }

        public ICommand SelectPreviousPointCommand { get; }

        public ICommand ToVectorGraphicCommand { get; }

        public ICommand ConvertFillingCommand { get; }

        public ICommand ToExtrusionCommand { get; }

        public ICommand CenterCommand { get; }

        public ICommand AlignCommand { get; }

        public ICommand ChangeLockedCommand { get; }

        public ICommand ChangeVisibilityCommand { get; }

        public ICommand RefreshWorkspaceCommand { get; }

        public ICommand ExplodeCommand { get; }

        public ICommand UndoCommand { get; }

        public ICommand RedoCommand { get; }
        #endregion

        /// <summary>
        /// Undoes (or redoes) the last step the mementos recorded in the active job's history;
        /// the mementos update the tree, then the workspace is drawn again.
        /// </summary>
        private void UndoRedo(bool undo)
        {
            // Does nothing unless both the manager and an active job definition are present.
            if (UndoRedoManager is null || JobDefinition is null)
                return;
            if (undo)
                UndoRedoManager.Undo(JobDefinition);
            else
                UndoRedoManager.Redo(JobDefinition);
            // Undo and redo change the tree through the mementos; this refresh redraws the
            // workspace to match.
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
        }

        #region visibility

        /// <summary>
        /// These visibility flags only store values; BindableBase.SetProperty raises
        /// PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsCardsVisible
        {
            get => _isCardsVisible;
            set => SetProperty(ref _isCardsVisible, value);
        }
        public bool IsExecutionsVisible
        {
            get => _isExecutionsVisible;
            set => SetProperty(ref _isExecutionsVisible, value);
        }

        public bool IsExpanderVisible
        {
            get => _isExpanderVisible;
            set => SetProperty(ref _isExpanderVisible, value);
        }

        public bool IsMotfVisible
        {
            get => _isMotfVisible;
            set => SetProperty(ref _isMotfVisible, value);
        }

        public bool IsWorkspaceConfigurationVisible
        {
            get => _isWorkspaceConfigurationVisible;
            set => SetProperty(ref _isWorkspaceConfigurationVisible, value);
        }

        public bool IsPenSetVisible
        {
            get => _isPenSetVisible;
            set => SetProperty(ref _isPenSetVisible, value);
        }

        #endregion
    }
}
