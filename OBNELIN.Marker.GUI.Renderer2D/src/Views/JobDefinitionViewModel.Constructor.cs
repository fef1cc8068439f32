/*
 * Builds the job tree view model: it stores the injected services, wires its commands to private
 * handlers and subscribes those handlers to application events. Many handlers serve both a command
 * and an event. For example, CutJobItem runs from CutCommand and from CutJobItemEvent, so a
 * toolbar button and another module reach the same code. The constructor runs in a set order:
 * service fields, initial preferences, empty collections, commands, optimizations, subscriptions,
 * initial permissions and finally the icon path. The bulk lock and show handlers walk every tree
 * item through RecursiveAll and then publish a single workspace refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using GlmSharp;
using GongSolutions.Wpf.DragDrop;
using MahApps.Metro;
using MahApps.Metro.IconPacks;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using QuickConverter;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Events;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using OBNELIN.Marker.GUI.Common.Permission;
using Telerik.Windows.Controls;
using Unity;
using MemoryStream = System.IO.MemoryStream;
using Path = System.IO.Path;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    #region Configuration

    public partial class JobDefinitionViewModel : BindableBase, IDragSource, IDropTarget
    {
        #region Members

        private Type _typeFilter;

        #endregion //Members

        #region Constructor

        /// <summary>
        /// Both dialogService and subDialogService are ObrotorDialogService; they are told apart
        /// only by parameter position, so reordering these parameters silently swaps the main and
        /// sub dialog hosts.
        /// </summary>
        public JobDefinitionViewModel(MarkerAPI markerAPI, JobDefinitionService jobDefinitionService,
            SharedPenSetService sharedPenSetService, JobItemHolderService jobItemHolderService,
            DeviceControllerService deviceControllerService, IEventAggregator eventAggregator,
            IUnityContainer container, IDictionary<Type, IDictionary<Type, Metadata>> pluginMap,
            BitmapManagerViewModel bitmapManagerViewModel, JobElementDirectoryService jobElementDirectoryService,
            SystemPenSetService systemPenSetService, Func<MarkerPenViewModel> markerPenViewModelFactory,
            ObrotorDialogService dialogService, ObrotorDialogService subDialogService,
            PenResolutionService penResolutionService, PenClipboardService penClipboardService,
            MementoService mementoService, ObrotorPermissionManager permissionManager)
        {
            DialogService = dialogService;
            _markerAPI = markerAPI;
            _jobDefinitionService = jobDefinitionService;
            _sharedPenSetService = sharedPenSetService;
            _jobItemHolderService = jobItemHolderService;
            _deviceControllerService = deviceControllerService;
            _eventAggregator = eventAggregator;
            _container = container;
            _pluginMap = pluginMap;
            _bitmapManagerViewModel = bitmapManagerViewModel;
            _jobElementDirectoryService = jobElementDirectoryService;
            _systemPenSetService = systemPenSetService;
            _markerPenViewModelFactory = markerPenViewModelFactory;
            _subDialogService = subDialogService;
            _penResolutionService = penResolutionService;
            _penClipboardService = penClipboardService;
            _mementoService = mementoService;
            _permissionManager = permissionManager;
            // Runs once all service fields are assigned, so it can read them. The collections and
            // commands created below don't exist yet at this point.
            OnPreferencesUpdated();

            // The clipboard list, the root holder collection and the filling map start empty. The
            // map stores one flag per filling profile instance.
            _jobItemClipboards = new List<BaseJobItemViewModel>();
            JobElementHolderViewModels = new ObservableCollection<JobElementHolderViewModel>();
            _showFillingAdvancedPropertyMap = new Dictionary<BaseFillingProfile, bool>();

            // ShowUI also answers ShowJobElementPropertiesEvent below, so the command and the
            // event share one handler.
            ShowUICommand = new DelegateCommand(delegate { ShowUI(); });
            ShowCommonUICommand = new DelegateCommand(ShowCommonUI);
            ShowCommonLaserOnMetafileUICommand = new DelegateCommand(ShowCommonLaserOnMetafileUI);
            // This command doesn't open a dialog itself. It only publishes the chosen device view
            // model, and a subscriber of ShowDeviceUIRequested does the opening.
            ShowDeviceUICommand = new DelegateCommand<DeviceControllerViewModel>(delegate(DeviceControllerViewModel deviceControllerViewModel)
            {
                _eventAggregator.GetEvent<ShowDeviceUIRequested>().Publish(deviceControllerViewModel);
            });
            // The command goes through OnDeleteControl, while DeleteJobItemEvent below calls
            // DeleteControl directly.
            DeleteControlCommand = new DelegateCommand(OnDeleteControl);
            CutCommand = new DelegateCommand(CutJobItem);
            CopyCommand = new DelegateCommand(CopyJobItem);
            CopySegmentCommand = new DelegateCommand(CopySegmentJobItem);
            PasteCommand = new DelegateCommand(delegate { PasteJobItem(); });
            RenameJobElementCommand = new DelegateCommand<JobElementHolderViewModel>(RenameJobElement);
            GroupCommand = new DelegateCommand(Group);
            UngroupCommand = new DelegateCommand(Ungroup);
            SaveAsTemplateCommand = new DelegateCommand(SaveAsTemplate);
            ProjectVectorGraphicCommand = new DelegateCommand(ProjectVectorGraphic);
            ExportAsCommand = new DelegateCommand(ExportAs);
            ShowJobSettingsCommand = new DelegateCommand(ConfigureJob);
            SelectRootCommand = new DelegateCommand(SelectRoot);
            AddMetafileCommandCommand = new DelegateCommand<BaseJobItemViewModel>(OnAddMetafileCommand);
            // The three commands share one method and differ only by its two flags: (true, false)
            // splits, (false, false) extracts into one, and (false, true) extracts into multiple.
            SplitLayerOrPathCommand = new DelegateCommand(delegate { ExtractSplitLayerOrPath(true, false); });
            ExtractLayerOrPathIntoOneCommand = new DelegateCommand(delegate { ExtractSplitLayerOrPath(false, false); });
            ExtractLayerOrPathIntoMultipleCommand =
                new DelegateCommand(delegate { ExtractSplitLayerOrPath(false, true); });
            ExtractLayersAsNewCommand = new DelegateCommand(ExtractLayersAsNew);
            DeleteCommandCommand = new DelegateCommand<MetafileCommandViewModel>(DeleteCommand);
            // Only a metafile command item yields an Item. Any other item type passes null to
            // OnPathStartChanged, which also handles PathStartChangedEvent.
            SetPathStartCommand = new DelegateCommand<BaseJobItemViewModel>(delegate(BaseJobItemViewModel x)
            {
                OnPathStartChanged((x as MetafileCommandViewModel)?.Item);
            });
            // ExpandAll with no argument expands, and false collapses.
            CollapseAllCommand = new DelegateCommand(delegate { ExpandAll(false); });
            ExpandAllCommand = new DelegateCommand(delegate { ExpandAll(); });
            // The nullable flag goes on unchanged, so a command without a parameter passes null to
            // the reverse methods.
            ReverseVectorGraphicOrderCommand =
                new DelegateCommand<bool?>(delegate(bool? x) { ReverseVectorGraphicOrder(x); });
            ReverseLayerOrderCommand = new DelegateCommand<bool?>(delegate(bool? x) { ReverseLayerOrder(x); });
            ReverseCommandOrderCommand = new DelegateCommand(ReverseCommandOrder);
            ReverseJobElementOrderCommand = new DelegateCommand(ReverseJobElementOrder);
            // SelectNextPoint with false steps to the previous point, and with no argument it
            // steps to the next.
            SelectPreviousPointCommand = new DelegateCommand(delegate { SelectNextPoint(false); });
            SelectNextPointCommand = new DelegateCommand(delegate { SelectNextPoint(); });
            ToVectorGraphicCommand = new DelegateCommand(ToVectorGraphic);
            ConvertFillingCommand = new DelegateCommand(ConvertFilling);
            ToExtrusionCommand = new DelegateCommand(ToExtrusion);
            CenterCommand = new DelegateCommand(OnJobItemCentering);
            AlignCommand = new DelegateCommand<string>(OnAlignJobElements);
            MassUpdatePensCommand = new DelegateCommand(ShowMassUpdatePensUI);
            // The lock and visibility commands change nothing here. They publish the holder so
            // that subscribers of these events apply the change.
            ChangeLockedCommand = new DelegateCommand<JobElementHolderViewModel>(delegate (JobElementHolderViewModel x)
            {
                _eventAggregator.GetEvent<JobElementLockedChangedEvent>().Publish(x);
            });
            ChangeVisibilityCommand = new DelegateCommand<JobElementHolderViewModel>(delegate (JobElementHolderViewModel x)
            {
                _eventAggregator.GetEvent<JobElementVisibilityChangedEvent>().Publish(x);
            });
            // The layer parameter is ignored. The (false, false) payload matches the pen change
            // handler, while slice, lock-all and view-all changes publish (true, false).
            RefreshWorkspaceCommand = new DelegateCommand<LayerViewModel>(delegate(LayerViewModel _)
            {
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            });
            // A missing CommandParameter falls back per command: view all shows (true), lock all
            // unlocks (false), and explode uses true.
            ViewAllCommand = new DelegateCommand<bool?>(x => OnViewAll(x ?? true));
            LockAllCommand = new DelegateCommand<bool?>(x => OnLockAll(x ?? false));
            ExplodeCommand = new DelegateCommand<bool?>(x => ExplodeFlowJobElement(x ?? true));
            // UndoRedo(true) undoes and UndoRedo(false) redoes.
            UndoCommand = new DelegateCommand(() => UndoRedo(true));
            RedoCommand = new DelegateCommand(() => UndoRedo(false));

            // Runs after all commands exist and before any event subscription.
            InitializeOptimizations();

            _eventAggregator.GetEvent<RefreshJobEvent>().Subscribe(OnJobRefreshing);
            _eventAggregator.GetEvent<JobChangedEvent>().Subscribe(OnJobChanged);
            // A job made active (created, opened or switched to) fills the tree like a changed job.
            _eventAggregator.GetEvent<ActiveJobChangedEvent>().Subscribe(_ => OnJobChanged());
            _eventAggregator.GetEvent<RefreshJobSettingsEvent>().Subscribe(OnJobSettingsRefreshing);
            _eventAggregator.GetEvent<ExecutionTimeChangedEvent>().Subscribe(() => UpdateJobElementStatistics());
            _eventAggregator.GetEvent<JobLabelChangedEvent>().Subscribe(OnJobLabelChanged);

            _eventAggregator.GetEvent<ShowJobElementPropertiesEvent>().Subscribe(ShowUI);
            _eventAggregator.GetEvent<SaveJobElementAsTemplateEvent>().Subscribe(SaveAsTemplate);
            // The payload tuple is unpacked into the two arguments of OnRootJobElementAdding.
            _eventAggregator.GetEvent<AddRootJobElementEvent>()
                .Subscribe(tuple => OnRootJobElementAdding(tuple.Item1, tuple.Item2));
            _eventAggregator.GetEvent<AddVectorGraphicElementEvent>().Subscribe(OnVectorGraphicElementAdding);
            _eventAggregator.GetEvent<DeleteJobItemEvent>().Subscribe(() => DeleteControl());
            _eventAggregator.GetEvent<ConvertJobItemToVectorGraphicEvent>().Subscribe(ToVectorGraphic);
            _eventAggregator.GetEvent<CenterJobItemEvent>().Subscribe(OnJobItemCentering);
            _eventAggregator.GetEvent<AlignJobItemsEvent>().Subscribe(OnAlignJobElements);
            _eventAggregator.GetEvent<GroupJobItemsEvent>().Subscribe(OnJobItemGrouping);
            _eventAggregator.GetEvent<OptimizeJobItemVectorEvent>().Subscribe(OnJobItemVectorOptimizing);
            // The chosen pen index is applied with ChangePen's second argument set to false. A
            // (false, false) workspace refresh is then published so the new pen shows.
            _eventAggregator.GetEvent<ChangePenEvent>().Subscribe(delegate(int penIndex)
            {
                ChangePen(penIndex, false);
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((false, false));
            });
            _eventAggregator.GetEvent<PathStartChangedEvent>().Subscribe(OnPathStartChanged);
            _eventAggregator.GetEvent<ConfigureJobEvent>().Subscribe(ConfigureJob);
            _eventAggregator.GetEvent<ShowBitmapManagerEvent>().Subscribe(ShowBitmapManager);
            _eventAggregator.GetEvent<ShowStandAloneManagerEvent>().Subscribe(ShowStandAloneManager);
            _eventAggregator.GetEvent<ShowRDMLineProfilerEvent>().Subscribe(ShowRDMLineProfilerManager);
            _eventAggregator.GetEvent<ShowLaserDiagnosticsEvent>().Subscribe(ShowLaserDiagnostics);
            _eventAggregator.GetEvent<ShowFocusTesterEvent>().Subscribe(ShowFocusTester);
            _eventAggregator.GetEvent<ShowErrorHandlingEvent>().Subscribe(ShowErrorHandling);
            _eventAggregator.GetEvent<RefreshCurrentSharedPenSetEvent>().Subscribe(OnCurrentSharedPenSetRefreshing);
            // Pens pasted into a pen set (replaced, merged or added) refresh the pens shown for the selection.
            _eventAggregator.GetEvent<PenAddedEvent>().Subscribe(_ => OnCurrentSharedPenSetRefreshing());
            _eventAggregator.GetEvent<PenSetSwitching>().Subscribe(OnPenSetSwitching);
            _eventAggregator.GetEvent<WorkspaceSelectedItemsChangedEvent>()
                .Subscribe(OnWorkspaceSelectedItemsChanged);
            _eventAggregator.GetEvent<VectorGraphicElementListSelectedItemChangedEvent>()
                .Subscribe(OnVectorGraphicElementListSelectedItemChanged);
            _eventAggregator.GetEvent<SelectAllJobElementsEvent>().Subscribe(OnSelectAllJobElementsRequested);
            _eventAggregator.GetEvent<RefreshMetafileCommandListEvent>().Subscribe(OnMetafileCommandListRefreshing);
            _eventAggregator.GetEvent<DeviceUpdated>().Subscribe(OnDeviceUpdated);
            _eventAggregator.GetEvent<MetafileCommandPropertiesChangedEvent>().Subscribe(OnMetafileCommandPropertiesChanged);
            _eventAggregator.GetEvent<MetafileCommandAddedEvent>().Subscribe(OnMetafileCommandAdded);
            _eventAggregator.GetEvent<ApplyFillingTemplateEvent>().Subscribe(OnFillingTemplateApplying);
            _eventAggregator.GetEvent<PreferencesUpdatedEvent>().Subscribe(OnPreferencesUpdated);
            // A refreshed workspace and a changed transformation have the same effect. Both update
            // the transformations in whichever shared settings view is open, and nothing happens
            // when neither is set.
            _eventAggregator.GetEvent<WorkspaceRefreshedEvent>().Subscribe(_ =>
            {
                _activeSharedMarkableJobElementSettingsView?.UpdateTransformations();
                _activeSharedFlowJobElementSettingsView?.UpdateTransformations();
            });
            _eventAggregator.GetEvent<TransformationChangedEvent>().Subscribe(() =>
            {
                _activeSharedMarkableJobElementSettingsView?.UpdateTransformations();
                _activeSharedFlowJobElementSettingsView?.UpdateTransformations();
            });
            _eventAggregator.GetEvent<FindPenUsageEvent>().Subscribe(FindPenUsage);
            _eventAggregator.GetEvent<CutJobItemEvent>().Subscribe(CutJobItem);
            _eventAggregator.GetEvent<CopyJobItemEvent>().Subscribe(CopyJobItem);
            _eventAggregator.GetEvent<PasteJobItemEvent>().Subscribe(PasteJobItem);
                // Only the third element of the payload is kept. It decides whether pasting into
                // the tree is offered.
                _eventAggregator.GetEvent<JobItemCutCopyPasteChangedEvent>().Subscribe(x => CanPasteTree = x.Item3);
            _eventAggregator.GetEvent<SplitAtPlaneEvent>().Subscribe(SplitAtPlane);
            _eventAggregator.GetEvent<UserPermissionsChangedEvent>().Subscribe(OnUserPermissionsChanged);

            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Subscribe(OnChangeJobVisibility);
            // These request events, and the transformation get and set events below, route to
            // handlers in this class. Their payloads are defined by the event types.
            _eventAggregator.GetEvent<RequestJobElementsEvent>().Subscribe(OnRequestJobElements);
            _eventAggregator.GetEvent<RequestJobPensEvent>().Subscribe(OnRequestJobPens);
            _eventAggregator.GetEvent<RequestPenNumbersEvent>().Subscribe(OnRequestPenNumbers);
            _eventAggregator.GetEvent<RequestPensEvent>().Subscribe(OnRequestPens);
            _eventAggregator.GetEvent<RequestSelectionCenterEvent>().Subscribe(OnRequestSelectionCenter);
            _eventAggregator.GetEvent<SetJobElementTransformationEvent>()
                .Subscribe(OnChangeJobElementTransformation);
            _eventAggregator.GetEvent<GetJobElementTransformationEvent>().Subscribe(OnGetJobElementTransformation);
            _eventAggregator.GetEvent<SetJobElementTransformationsEvent>().Subscribe(OnSetJobElementsTransformation);
            _eventAggregator.GetEvent<SelectedSliceChanged>().Subscribe(OnSelectedSliceChanged);
            _eventAggregator.GetEvent<SetPenEvent>().Subscribe(OnSetPenEvent);

            // Applies the current permissions once, after every subscription is in place, so the
            // initial state doesn't wait for the first UserPermissionsChangedEvent.
            OnUserPermissionsChanged();

            // A null SystemDirectory gives the relative "Resources/Icons/". With a system
            // directory of C:\App, Path.Combine gives C:\App\Resources/Icons/.
            IconPath = Path.Combine(_markerAPI.ConfigurationManager.SystemDirectory ?? string.Empty, "Resources/Icons/");
        }

        /// <summary>
        /// Sends a slice index to the first selected item whose job element is a
        /// multi-cross-section graphic. Other such items in the selection keep their slice. The
        /// index isn't range checked here.
        /// </summary>
        private void OnSelectedSliceChanged(int index)
        {
            // The negated property pattern both rejects the null that FirstOrDefault returns for
            // an empty or unmatched selection and binds the element. In that case the method
            // returns before anything is refreshed.
            if (SelectedJobItems.FirstOrDefault(x => x.JobElementHolderViewModel.JobElementHolder.JobElement is BaseMultiCrossSectionVectorGraphic) is not { JobElementHolderViewModel.JobElementHolder.JobElement: BaseMultiCrossSectionVectorGraphic multiCrossSection }) return;

            // Only after the slice is set is a (true, false) workspace refresh published, so the
            // view redraws the new slice.
            multiCrossSection.ActiveSliceIndex = index;
            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((true, false));
        }

        /// <summary>
        /// Sets IsLocked directly on every holder, layer, path and command under every root, then
        /// publishes one refresh. No JobElementLockedChangedEvent is raised per item, unlike
        /// ChangeLockedCommand.
        /// </summary>
        private void OnLockAll(bool doLock)
        {
            foreach (var jobElement in JobElementHolderViewModels)
                RecursiveAll(jobElement, x => { x.IsLocked = doLock; });

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((true, false));
        }

        /// <summary>
        /// Works like OnLockAll but sets IsVisible. ViewAllCommand passes true when it gets no
        /// parameter, so a parameterless call shows everything.
        /// </summary>
        private void OnViewAll(bool view)
        {
            foreach (var jobElement in JobElementHolderViewModels)
                RecursiveAll(jobElement, x => { x.IsVisible = view; });

            _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((true, false));
        }

        /// <summary>
        /// Runs the action on the holder's view model and on every item below it: child holders,
        /// layers, paths and commands.
        /// </summary>
        private static void RecursiveAll(JobElementHolderViewModel jobElementHolderViewModel, Action<BaseJobItemViewModel> action)
        {
            // The holder is visited before anything under it, so the walk is pre-order.
            action(jobElementHolderViewModel);
            // Child holders are walked fully before this holder's own layers. The recursion depth
            // equals the nesting depth of the holders.
            foreach (var child in jobElementHolderViewModel.ChildJobElementHolderViewModels)
                RecursiveAll(child, action);
            // For a holder with one layer holding two paths of three commands each, the action
            // runs on the layer, then path 1 and its three commands, then path 2 and its three
            // commands. That makes nine calls below the holder.
            foreach (var layerViewModel in jobElementHolderViewModel.Layers)
            {
                action(layerViewModel);
                foreach (var pathViewModel in layerViewModel.Paths)
                {
                    action(pathViewModel);
                    foreach (var metafileCommandViewModel in pathViewModel.MetafileCommands)
                        action(metafileCommandViewModel);
                }
            }
        }
        #endregion // Constructor
    }
    #endregion //Configuration
}
