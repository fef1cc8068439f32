/*
 * Handles the clipboard side of the job definition tree: copying or cutting selected items,
 * copying a time segment of selected paths, and reporting whether cut, copy and paste are
 * possible. Copy operations clone the selected model objects through the marker API's job element
 * manager, wrap each clone in a new view model resolved from the Unity container, and store them
 * in `_jobItemClipboards`. The selection is first split into groups by
 * `RegroupSelectedJobItemsAndPerformOperation`, which hands each group over as ordered (item,
 * parent, index) tuples. After each operation, bindings are told that `CanPaste` changed, and the
 * current (CanCut, CanCopy, CanPaste) triple is published through the event aggregator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using Unity;
using Unity.Resolution;
using PenSet = OBNELIN.Marker.Common.PenSet;

namespace OBNELIN.Marker.GUI.Renderer2D.Views;

public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
{
    /// <summary>
    /// Holds the detached clones made by the last copy, cut or segment copy. Each of these
    /// operations clears it first and fills it only after every group has been processed.
    /// </summary>
    private readonly List<BaseJobItemViewModel> _jobItemClipboards;
    private bool _canPasteTree;
    private readonly MarkerAPI _markerAPI;
    private readonly JobDefinitionService _jobDefinitionService;
    private readonly SharedPenSetService _sharedPenSetService;
    private readonly JobItemHolderService _jobItemHolderService;
    private readonly DeviceControllerService _deviceControllerService;
    private readonly IEventAggregator _eventAggregator;
    private readonly IUnityContainer _container;
    private readonly IDictionary<Type, IDictionary<Type, Metadata>> _pluginMap;
    private readonly BitmapManagerViewModel _bitmapManagerViewModel;
    private readonly JobElementDirectoryService _jobElementDirectoryService;
    private readonly SystemPenSetService _systemPenSetService;
    private readonly Func<MarkerPenViewModel> _markerPenViewModelFactory;
    private readonly ObrotorDialogService _subDialogService;
    private readonly PenResolutionService _penResolutionService;
    private readonly PenClipboardService _penClipboardService;
    private readonly MementoService _mementoService;
    private readonly ObrotorPermissionManager _permissionManager;
    private bool _isRootSelected;
    private int _activeIndex;
    private bool _isCardsVisible;
    private bool _isExecutionsVisible;
    private bool _isExpanderVisible;
    private bool _isMotfVisible;
    private bool _isPenSetVisible;
    private Tolerances _tolerances;
    private bool _showActualCoordinates;
    private bool _hasUserEditJobsPermission;
    private bool _hasUserEditPensPermission;
    private Visibility _contextMenuVisibility;
    private bool _isWorkspaceConfigurationVisible;
    private double _sortAngle;
    private Guid _lastUIRequestID;
    private bool _isShowingUI;
    private Action? _uiDisposeDelegate;
    private Guid _lastMassUpdatePensUIRequestID;
    /// <summary>
    /// Pairs a pen number with an optional filling profile, rather than holding a plain flag like
    /// the other `_isShowing` fields.
    /// </summary>
    private (int pen, BaseFillingProfile? filling) _isShowingMassUpdatePensUI;
    private Guid _lastJobSettingsUIRequestID;
    private bool _isShowingJobSettingsUI;
    private int _jobSettingsTabIndex;
    private Guid _lastBitmapManagerID;
    private bool _isShowingBitmapManagerUI;
    private SharedMarkableJobElementSettingsView? _activeSharedMarkableJobElementSettingsView;
    private SharedFlowJobElementSettingsView? _activeSharedFlowJobElementSettingsView;
    private JobStatisticView[]? _statisticViews;
    private Guid? _lastStatisticGuid;
    private readonly Dictionary<BaseFillingProfile,bool> _showFillingAdvancedPropertyMap;

    /// <summary>Gets whether cut/copy operation can be performed.</summary>
    private bool CanCopy
    {
        get
        {
            // Copy, and therefore cut, is allowed only when this returns a type for the current
            // selection. A null result disables both.
            Type? type = GetListItemCommonType(_jobDefinitionService.SelectedItems, true);
            return type != null;
        }
    }

    /// <summary>Gets whether cut operation can be performed.</summary>
    private bool CanCut => CanCopy;

    /// <summary>Gets whether elements can be pasted to the selected job item.</summary>
    public bool CanPaste => CanPasteToSelectedItem();

    /// <summary>Gets or sets whether tree elements can be pasted to the selected job item.</summary>
    public bool CanPasteTree
    {
        get => _canPasteTree;
        set => SetProperty(ref _canPasteTree, value);
    }

    /// <summary>Gets the cut command.</summary>
    public ICommand CutCommand { get; }

    /// <summary>Gets the copy command.</summary>
    public ICommand CopyCommand { get; }

    /// <summary>Gets the copy segment command.</summary>
    public ICommand CopySegmentCommand { get; }

    /// <summary>Gets the paste command.</summary>
    public ICommand PasteCommand { get; }

    /// <summary>Copies the selected job item.</summary>
    private void CopyJobItem()
    {
        DoCopyJobItem();
        // The clipboard was just refilled, so bindings must re-read `CanPaste`; it is computed on
        // each read and never cached.
        RaisePropertyChanged(nameof(CanPaste));
        // Listeners get all three flags in one tuple, computed after the copy so that `CanPaste`
        // reflects the new clipboard contents.
        _eventAggregator.GetEvent<JobItemCutCopyPasteChangedEvent>().Publish((CanCut, CanCopy, CanPaste));
    }

    private void CopySegmentJobItem()
    {
        DialogParameters parameters = new()
        {
            { "InternalTitle", GUIResources.SegmentBoundaries }
        };
        // The dialog callback does the actual work. Nothing is copied unless the user confirms and
        // both boundary times can be read.
        DialogService.ShowDialog("CopySegmentRequest", parameters, x =>
        {
            if (!x.IsOk()) return;
            double startTime, endTime;
            try
            {
                startTime = x.Get<double>("StartTime");
                endTime = x.Get<double>("EndTime");
                DoCopySegmentJobItem(startTime, endTime);
            }
            catch (ArgumentException)
            {
                // An `ArgumentException` while reading the times or segmenting ends the command
                // without notifying listeners. Because the segment copy clears the clipboard
                // before it can fail, the clipboard is left empty. Only this exception type is
                // caught here.
                return;
            }
            RaisePropertyChanged(nameof(CanPaste));
            _eventAggregator.GetEvent<JobItemCutCopyPasteChangedEvent>().Publish((CanCut, CanCopy, CanPaste));
        });
    }

    /// <summary>Cuts the selected job item.</summary>
    private void CutJobItem()
    {
        // The clones must be taken before deletion, because the copy looks up each item through
        // its parent and index in the live tree.
        DoCopyJobItem();
        // Removes the originals after they have been cloned; the `true` argument is passed
        // straight to `DeleteControl`.
        DeleteControl(true);
        RaisePropertyChanged(nameof(CanPaste));
        _eventAggregator.GetEvent<JobItemCutCopyPasteChangedEvent>().Publish((CanCut, CanCopy, CanPaste));
    }

    /// <summary>Copies the selected job item.</summary>
    private void DoCopyJobItem()
    {
        _jobItemClipboards.Clear();
        List<BaseJobItemViewModel> clonedSelectedJobItems = [];
        // The callback runs once per regrouped set of selected items. Every tuple in a set is
        // handled as the kind of its first item.
        RegroupSelectedJobItemsAndPerformOperation(SelectedJobItems.ToList(), orderedJobItemTuples =>
        {
            BaseJobItemViewModel first = orderedJobItemTuples.First().Item1;
            switch (first)
            {
                case JobElementHolderViewModel:
                    List<JobElementHolder> jobElementHolders = [];
                    // The tuple's own item is discarded; the view model is re-read from its
                    // parent's child collection at the given index. A null parent means a
                    // top-level holder in `JobElementHolderViewModels`.
                    foreach ((BaseJobItemViewModel _, BaseJobItemViewModel? parent, int index) in orderedJobItemTuples)
                    {
                        JobElementHolderViewModel jobElementHolderViewModel = parent is null
                            ? JobElementHolderViewModels[index]
                            : ((JobElementHolderViewModel)parent).ChildJobElementHolderViewModels[index];
                        jobElementHolders.Add(jobElementHolderViewModel.JobElementHolder);
                    }

                    // The whole group is cloned in one call, and one new holder view model is
                    // added for each returned holder.
                    IList<JobElementHolder> clonedJobElementHolders = _markerAPI.JobElementManager.Clone(jobElementHolders);
                    foreach (JobElementHolder x in clonedJobElementHolders)
                    {
                        var viewModel = _container.Resolve<JobElementHolderViewModel>();
                        viewModel.JobElementHolder = x;
                        clonedSelectedJobItems.Add(viewModel);
                    }

                    break;
                case LayerViewModel:
                    List<LayerViewModel> layerViewModels = [];
                    foreach ((BaseJobItemViewModel _, BaseJobItemViewModel? parent, int index) in orderedJobItemTuples)
                    {
                        // A layer's parent is always read as a holder view model. For example,
                        // layers at indexes 0 and 2 of one holder arrive as two tuples with that
                        // holder as parent.
                        LayerViewModel layerViewModel = ((JobElementHolderViewModel)parent).Layers[index];
                        layerViewModels.Add(layerViewModel);
                    }

                    IReadOnlyList<VectorGraphicLayer> clonedLayers = _markerAPI.JobElementManager.CloneLayers(layerViewModels.Select(x => x.Item.VectorGraphicElement));
                    foreach (VectorGraphicLayer x in clonedLayers)
                    {
                        LayerViewModel viewModel = _container.Resolve<LayerViewModel>();
                        viewModel.JobElementHolderViewModel = null;
                        // Each clone is detached from the tree: it has no owning holder view
                        // model, and it gets a fresh, empty `JobElementHolder`.
                        viewModel.Item = new SelectedLayer { JobElementHolder = new JobElementHolder(), VectorGraphicElement = x };
                        viewModel.RefreshCommands();
                        clonedSelectedJobItems.Add(viewModel);
                    }

                    break;
                case PathViewModel:
                    List<PathViewModel> pathViewModels = [];
                    foreach ((BaseJobItemViewModel _, BaseJobItemViewModel? parent, int index) in orderedJobItemTuples)
                    {
                        // Paths are looked up through their parent layer view model's `Paths`
                        // collection.
                        PathViewModel pathViewModel = ((LayerViewModel)parent).Paths[index];
                        pathViewModels.Add(pathViewModel);
                    }

                    IReadOnlyList<VectorGraphicPath> clonedPaths = _markerAPI.JobElementManager.ClonePaths(pathViewModels.Select(x => x.Item.VectorGraphicElement));
                    foreach (VectorGraphicPath x in clonedPaths)
                    {
                        PathViewModel viewModel = _container.Resolve<PathViewModel>();
                        viewModel.JobElementHolderViewModel = null;
                        viewModel.Item = new SelectedPath { JobElementHolder = new JobElementHolder(), VectorGraphicElement = x };
                        viewModel.RefreshCommands();
                        clonedSelectedJobItems.Add(viewModel);
                    }

                    break;
                case MetafileCommandViewModel:
                    List<MetafileCommandViewModel> metafileCommandViewModels = [];
                    foreach ((BaseJobItemViewModel _, BaseJobItemViewModel? parent, int index) in orderedJobItemTuples)
                    {
                        // Metafile commands are looked up through their parent path view model.
                        MetafileCommandViewModel metafileCommandViewModel = ((PathViewModel)parent).MetafileCommands[index];
                        metafileCommandViewModels.Add(metafileCommandViewModel);
                    }

                    IReadOnlyList<BaseMetafileCommand> clonedMetafileCommands = _markerAPI.JobElementManager.CloneMetafileCommands(metafileCommandViewModels.Select(x => x.Item.VectorGraphicElement));
                    foreach (BaseMetafileCommand x in clonedMetafileCommands)
                    {
                        MetafileCommandViewModel viewModel = _container.Resolve<MetafileCommandViewModel>();
                        viewModel.JobElementHolderViewModel = null;
                        viewModel.Item = new SelectedMetafileCommand { JobElementHolder = new JobElementHolder(), VectorGraphicElement = x };
                        clonedSelectedJobItems.Add(viewModel);
                    }

                    break;
                // A group of any other kind contributes nothing to the clipboard.
                default: return;
            }
        });

        // The clipboard is filled only after the regrouping finishes, so an exception in any group
        // leaves it empty.
        _jobItemClipboards.AddRange(clonedSelectedJobItems);
    }

    private void DoCopySegmentJobItem(double startTime, double endTime)
    {
        _jobItemClipboards.Clear();
        List<BaseJobItemViewModel> clonedSelectedJobItems = [];
        RegroupSelectedJobItemsAndPerformOperation(SelectedJobItems.ToList(), orderedJobItemTuples =>
        {
            BaseJobItemViewModel first = orderedJobItemTuples.First().Item1;
            switch (first)
            {
                case JobElementHolderViewModel:
                    // Only path selections can be segmented. A group of holders, layers or
                    // metafile commands throws, and the clipboard stays cleared.
                    throw new NotSupportedException("Not supported for job element.");
                case LayerViewModel:
                    throw new NotSupportedException("Not supported for layer.");
                case PathViewModel:
                    foreach ((BaseJobItemViewModel _, BaseJobItemViewModel? parent, int index) in orderedJobItemTuples)
                    {
                        PathViewModel pathViewModel = ((LayerViewModel)parent).Paths[index];
                        SelectedPath selectedPath = pathViewModel.Item;
                        VectorGraphicPath p = selectedPath.VectorGraphicElement;
                        // The pen number falls back from the path, to its layer, to the holder's
                        // job element. For example, a path with no pen whose layer has pen 3
                        // resolves to 3.
                        int penNumber = p.PenNumber ?? ((LayerViewModel)parent).Item.VectorGraphicElement.PenNumber ??
                                        ((BaseMarkableVectorGraphic)pathViewModel
                                            .JobElementHolderViewModel.Item.VectorGraphicElement
                                            .JobElement).PenNumber;
                        // The top pen set is fetched again for every path in the loop.
                        PenSet topPenSet =
                            _penResolutionService.GetTopPenSet(JobDefinition, false);
                        // Takes a separate copy of the pen set that the path's holder resolves
                        // from the top set. This copy is what `GetSegment` receives along with the
                        // two times.
                        PenSet resolvedPenSet =
                            new PenSet().CopyFrom(selectedPath.JobElementHolder.ResolvePenSet(topPenSet, true), false);
                        var clonedPath = _markerAPI.JobElementManager.ClonePaths(new[] { p }).First();
                        // The resolved number is stored on the clone before segmenting, so the
                        // segment carries it even if the source path relied on its layer or
                        // element.
                        clonedPath.PenNumber = penNumber;
                        var jobElement =
                            (BaseMarkablePersistentVectorGraphic)_markerAPI.JobElementManager.Create(
                                pathViewModel.JobElementHolderViewModel.JobElementHolder.JobElement!.GetType());
                        var segmentedPath = clonedPath.GetSegment(startTime, endTime, resolvedPenSet);
                        jobElement.VectorGraphicEngine.AddLayer().AppendPath(segmentedPath);
                        jobElement.PenNumber = penNumber;
                        // The number moves to the new element and is cleared on the segment, so
                        // the segment takes its pen from the element.
                        segmentedPath.PenNumber = null;
                        var viewModel = _container.Resolve<JobElementHolderViewModel>();
                        var jobElementHolder = _container.Resolve<JobElementHolder>();
                        jobElementHolder.SetJobElement(jobElement);
                        viewModel.JobElementHolder = jobElementHolder;
                        // Each path becomes its own top-level holder view model. The clipboard
                        // therefore holds job elements, not paths, after a segment copy.
                        clonedSelectedJobItems.Add(viewModel);
                    }

                    break;
                case MetafileCommandViewModel:
                    throw new NotSupportedException("Not supported for metafile command.");
                default: return;
            }
        });
        // As with a plain copy, the clones are added only after every group has succeeded.
        _jobItemClipboards.AddRange(clonedSelectedJobItems);
    }
}
