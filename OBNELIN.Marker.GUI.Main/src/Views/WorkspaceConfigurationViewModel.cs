/*
 * Backs the dialog for editing workspace configurations. On open it loads the stored
 * configurations, wraps each in a WorkspaceViewModel and selects the default one, the first one,
 * or a newly created one. It then applies optional dialog parameters and checks whether any scan
 * head has several correction files. The commands add, duplicate, rename and remove workspaces,
 * align or reset offsets, and set backgrounds, always on SelectedWorkspaceConfig. On confirm with
 * action index 0 or 2, DoAction writes every workspace back, reduces the shared scan controller
 * list to the selected workspace's scanners and publishes refresh events.
 */
using Newtonsoft.Json;

using GlmSharp;

using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;

using MahApps.Metro.Controls.Dialogs;

using OBNELIN.Marker.Configuration;

using OBNELIN.Marker.Device.ScanController;

using OBNELIN.Marker.GUI.Common;

using OBNELIN.Marker.GUI.Common.Interactivity;

using OBNELIN.Marker.GUI.Common.Permission;

using OBNELIN.Marker.GUI.Common.Properties;

using OBNELIN.Marker.GUI.Events;

using OBNELIN.Marker.GUI.Plugin.Services;

using OBNELIN.Marker.GUI.Renderer2D.Views;

using OBNELIN.Marker.Plugin;

using OBNELIN.Marker.Profile.Model;

using OBNELIN.Shared;

using OBNELIN.Shared.GUI;

using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.IO;

using System.Linq;

using System.Threading.Tasks;

using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Each WorkspaceViewModel gets ValidateDefault as a callback, so they all share the
    /// single-default rule enforced here.
    /// </summary>
    public class WorkspaceConfigurationViewModel : BaseDialogAwareViewModel
    {
        #region variables
        private readonly MarkerAPI _markerAPI;
        private readonly Func<WorkspaceViewModel> _workspaceViewModelFactory;
        private readonly DeviceControllerService _deviceControllerService;
        private readonly ObrotorDialogService _dialogService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogCoordinator _dialogCoordinator;
        private readonly ObrotorPermissionManager _permissionManager;
        /// <summary>
        /// Most commands use this without a null check. LoadConfiguration and RemoveWorkspaceConfig
        /// always leave a selection, because an empty list gets a freshly added workspace.
        /// </summary>
        private WorkspaceViewModel _selectedWorkspaceConfig;
        /// <summary>
        /// Re-entry guard for ValidateDefault: if clearing IsDefault on another workspace calls
        /// back into ValidateDefault, the nested call returns at once.
        /// </summary>
        private bool _isValidating;
        #endregion variables

        #region propreties
        public WorkspaceViewModel SelectedWorkspaceConfig { get => _selectedWorkspaceConfig; set => SetProperty(ref _selectedWorkspaceConfig, value); }
        public string WorkspaceNameToSelect {get;}
        /// <summary>
        /// A GlmSharp bool vector with only Z set, used as per-axis read-only flags for scan
        /// controller offsets.
        /// </summary>
        public bvec3 ScanControllerOffsetReadOnly { get; } = new bvec3(false, false, true);
        public bool ShowMotfTab { get => _showMotfTab; set => SetProperty(ref _showMotfTab, value); }
        public bool ShowOptimizationTab { get => _showOptimizationTab; set => SetProperty(ref _showOptimizationTab, value); }

        /// <summary>
        /// Set in DoOnDialogOpened, and true only when some scan head reports more than one
        /// correction file.
        /// </summary>
        public bool CorrectionFileIndexEnabled { get => _correctionFileIndexEnabled; set => SetProperty(ref _correctionFileIndexEnabled, value); }
        

        #endregion propreties

        #region trigger
        public ObservableCollection<MarkOnTheFlyTriggerProfile.Trigger> MotfTriggers { get; } = new ObservableCollection<MarkOnTheFlyTriggerProfile.Trigger>()
        {
            MarkOnTheFlyTriggerProfile.Trigger.Dio,
            MarkOnTheFlyTriggerProfile.Trigger.Marker,
            MarkOnTheFlyTriggerProfile.Trigger.Pilot,
        };

        /// <summary>
        /// Same choices as MotfTriggers but without Dio.
        /// </summary>
        public ObservableCollection<MarkOnTheFlyTriggerProfile.Trigger> MotfRepetitionTriggers { get; } = new ObservableCollection<MarkOnTheFlyTriggerProfile.Trigger>()
        {
            MarkOnTheFlyTriggerProfile.Trigger.Marker,
            MarkOnTheFlyTriggerProfile.Trigger.Pilot,
        };
        #endregion trigger

        #region collections
        /// <summary>
        /// Order here is the order in which configurations are saved, because GetConfiguration maps
        /// the collection in sequence.
        /// </summary>
        public ObservableCollection<WorkspaceViewModel> WorkSpaceConfigurationViewModels { get; } = new ObservableCollection<WorkspaceViewModel>();

        /// <summary>
        /// Pairs each Alignment with its localized label. The capacity of 9 matches the nine
        /// entries.
        /// </summary>
        public List<Tuple<Alignment, string>> Alignments { get; } = new List<Tuple<Alignment, string>>(9)
        {
            Tuple.Create(Alignment.TopLeft, GUIResources.AlignmentTopLeft),
            Tuple.Create(Alignment.TopCenter, GUIResources.AlignmentTopCenter),
            Tuple.Create(Alignment.TopRight, GUIResources.AlignmentTopRight),
            Tuple.Create(Alignment.MiddleLeft, GUIResources.AlignmentMiddleLeft),
            Tuple.Create(Alignment.MiddleCenter, GUIResources.AlignmentMiddleCenter),
            Tuple.Create(Alignment.MiddleRight, GUIResources.AlignmentMiddleRight),
            Tuple.Create(Alignment.BottomLeft, GUIResources.AlignmentBottomLeft),
            Tuple.Create(Alignment.BottomCenter, GUIResources.AlignmentBottomCenter),
            Tuple.Create(Alignment.BottomRight, GUIResources.AlignmentBottomRight),
        };

        #endregion collections

        #region enum
        /// <summary>
        /// Numbered 1 to 9 row by row from top-left. It has no zero member, so AlignCommand takes a
        /// nullable Alignment and ignores null.
        /// </summary>
        public enum Alignment
        {
            TopLeft = 1,
            TopCenter = 2,
            TopRight = 3,
            MiddleLeft = 4,
            MiddleCenter = 5,
            MiddleRight = 6,
            BottomLeft = 7,
            BottomCenter = 8,
            BottomRight = 9
        }
        #endregion enum

        #region commands
        public ICommand AddWorkspaceConfigCommand { get; }
        public ICommand RemoveWorkspaceConfigCommand { get; }
        public ICommand DuplicateWorkspaceConfigCommand { get; }
        public ICommand RenameWorkspaceConfigCommand { get; }
        public ICommand AlignCommand { get; }
        public ICommand ResetFieldOffsetCommand { get; }
        public ICommand ResetHomePositionCommand { get; }
        public ICommand ResetWorkspaceOffsetCommand { get; }
        public ICommand ResetWorkspaceSizeCommand { get; }
        public ICommand SetBackgroundCommand { get; set; }
        public ICommand RemoveBackgroundCommand { get; set; }

        #endregion commands

        public WorkspaceConfigurationViewModel(
            MarkerAPI markerAPI,
            Func<WorkspaceViewModel> workspaceViewModelFactory,
            DeviceControllerService deviceControllerService,
            ObrotorDialogService dialogService,
            IEventAggregator eventAggregator,
            IDialogCoordinator dialogCoordinator,
            ObrotorPermissionManager permissionManager
            )
        {
            _markerAPI = markerAPI;
            _workspaceViewModelFactory = workspaceViewModelFactory;
            _deviceControllerService = deviceControllerService;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _dialogCoordinator = dialogCoordinator;
            _permissionManager = permissionManager;


            AddWorkspaceConfigCommand = new DelegateCommand(() => AddWorkspaceConfig());
            RemoveWorkspaceConfigCommand = new DelegateCommand(RemoveWorkspaceConfig);
            DuplicateWorkspaceConfigCommand = new DelegateCommand(DuplicateWorkspaceConfig);
            RenameWorkspaceConfigCommand = new DelegateCommand(RenameWorkspceConfig);
            AlignCommand = new DelegateCommand<Alignment?>(AlignWorkspaceOffset);
            // Sets X and Y to 0 and Z to the negated calibration z offset of the controller's
            // first scan head. With no scan heads the negation yields null and ?? gives 0. The
            // cast throws InvalidCastException for a controller that is not a BaseScanController.
            ResetFieldOffsetCommand = new DelegateCommand<ScanControllerViewModelWrapper>(x => x.FieldOffset.CopyFrom(0, 0, -((BaseScanController)x.DeviceControllerViewModel.DeviceController).ScanHeads.FirstOrDefault()?.Calibration.Offset.z ?? 0));
            ResetHomePositionCommand = new DelegateCommand<ScanControllerViewModelWrapper>(x => x.HomePosition.CopyFrom(0, 0, -((BaseScanController)x.DeviceControllerViewModel.DeviceController).ScanHeads.FirstOrDefault()?.Calibration.Offset.z ?? 0));
            // Centres X and Y but keeps the current Z.
            ResetWorkspaceOffsetCommand = new DelegateCommand(() => SelectedWorkspaceConfig.WorkspaceOffset.CopyFrom(0, 0, SelectedWorkspaceConfig.WorkspaceOffset.Z));
            ResetWorkspaceSizeCommand = new DelegateCommand(() => SelectedWorkspaceConfig.UpdateSize());
            SetBackgroundCommand = new DelegateCommand(OnSetBackground);
            RemoveBackgroundCommand = new DelegateCommand(() => SelectedWorkspaceConfig.BackgroundPath = null);
        }

        /// <summary>
        /// LoadConfiguration must run first so that the WorkspaceNameToSelect lookup searches the
        /// freshly built list. Missing parameters leave the existing property values, so both tabs
        /// stay visible by default.
        /// </summary>
        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            var workspaceConfigurations = _markerAPI.ConfigurationManager.LoadWorkspaceConfigurations().ToList();
            LoadConfiguration(workspaceConfigurations);

            if (parameters.TryGetValue<bool>("ShowMotfTab", out var showMotfTab))
                ShowMotfTab = showMotfTab;

            if (parameters.TryGetValue<bool>("ShowOptimizationTab", out var showOptimizationTab))
                ShowOptimizationTab = showOptimizationTab;

            // If no workspace has this name, the selection made by LoadConfiguration is kept.
            // Name matching is case-sensitive.
            if (parameters.TryGetValue<string>("WorkspaceNameToSelect", out string workspaceNameToSelect))
                SelectedWorkspaceConfig = WorkSpaceConfigurationViewModels.Where(n => n.Name.Equals(workspaceNameToSelect)).FirstOrDefault() ?? SelectedWorkspaceConfig;

            if (parameters.TryGetValue<bool>("ShowScannerCornerRadius", out var showScannerCornerRadius))
                ShowScannerCornerRadius = showScannerCornerRadius;

            // Takes the device controller group whose interface type is BaseScanController. If
            // there is none, scanHeads is null and the flag becomes false. A null head counts as
            // false via ?.; heads with 1 and 3 correction files give true.
            var deviceControllers = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController))?.DeviceControllerViewModels;
            var scanHeads = deviceControllers?.SelectMany(x => ((BaseScanController)x.DeviceController).ScanHeads);
            CorrectionFileIndexEnabled = scanHeads?.Any(x => x?.CorrectionFiles.Length > 1) == true;
        }
        /// <summary>
        /// Only action indices 0 and 2 persist changes; every other index goes straight to the base
        /// action.
        /// </summary>
        protected override Task<bool> DoAction()
        {
            if (SelectedActionIndex == 0 || SelectedActionIndex == 2)
            {
                // All workspaces are saved, not just the selected one, so removals and renames
                // also reach storage.
                var workspaceConfigurations = new List<WorkspaceConfiguration>();
                GetConfiguration(workspaceConfigurations);
                _markerAPI.ConfigurationManager.SaveWorkspaceConfigurations(workspaceConfigurations);

                // The group's list is copied with ToList before Clear so its controllers can be
                // re-added. Without the snapshot, clearing would lose them.
                var deviceControllers = _deviceControllerService.AllDeviceControllerViewModels.FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController))?.DeviceControllerViewModels;
                var allDeviceControllers = deviceControllers?.ToList();
                if (allDeviceControllers != null)
                {
                    deviceControllers.Clear();

                    // Refills the shared list with the controllers of every scanner view model in
                    // the selected workspace, whether or not IsSelected is set. They go in that
                    // workspace's order and are matched by reference to the DeviceController
                    // instance. Controllers without a match drop out.
                    foreach (var scanControllerViewModel in SelectedWorkspaceConfig.ScanControllerViewModels)
                    {
                        var match = allDeviceControllers.FirstOrDefault(x => x.DeviceController == scanControllerViewModel.DeviceControllerViewModel.DeviceController);
                        if (match != null)
                            deviceControllers.Add(match);
                    }
                }     

                // Persists the reordered controller list, then notifies listeners that preferences
                // and the workspace changed.
                _deviceControllerService.SaveViewConfiguration();
                _eventAggregator.GetEvent<PreferencesUpdatedEvent>().Publish();
                _eventAggregator.GetEvent<RefreshWorkspaceEvent>().Publish((true, false));
            }
            return base.DoAction();
        }
        /// <summary>
        /// Moves the workspace offset so the resulting field sits against the chosen edge of the
        /// workspace. Left gives +(workspace/2 − field/2) on X, right gives the negation, and top
        /// and bottom do the same on Y with opposite signs. Example: a 200×100 workspace and a
        /// 100×60 field with TopLeft give X = 100 − 50 = 50 and Y = −50 + 30 = −20.
        /// </summary>
        private void AlignWorkspaceOffset(Alignment? alignment)
        {
            if (alignment == null)
                return;

            var workspaceSize = SelectedWorkspaceConfig.WorkspaceSize;
            var resultingFieldSize = SelectedWorkspaceConfig.ResultingSize;

            var newPositionX = 0d;
            var newPositionY = 0d;

            switch (alignment)
            {
                case Alignment.TopLeft:
                    newPositionX = (workspaceSize.X / 2) - (resultingFieldSize.X / 2);
                    newPositionY = -(workspaceSize.Y / 2) + (resultingFieldSize.Y / 2);
                    break;
                case Alignment.TopCenter:
                    newPositionX = 0;
                    newPositionY = -(workspaceSize.Y / 2) + (resultingFieldSize.Y / 2);
                    break;
                case Alignment.TopRight:
                    newPositionX = -(workspaceSize.X / 2) + (resultingFieldSize.X / 2);
                    newPositionY = -(workspaceSize.Y / 2) + (resultingFieldSize.Y / 2);
                    break;
                case Alignment.MiddleLeft:
                    newPositionX = (workspaceSize.X / 2) - (resultingFieldSize.X / 2);
                    newPositionY = 0;
                    break;
                case Alignment.MiddleCenter:
                    newPositionX = 0;
                    newPositionY = 0;
                    break;
                case Alignment.MiddleRight:
                    newPositionX = -(workspaceSize.X / 2) + (resultingFieldSize.X / 2);
                    newPositionY = 0;
                    break;
                case Alignment.BottomLeft:
                    newPositionX = (workspaceSize.X / 2) - (resultingFieldSize.X / 2);
                    newPositionY = (workspaceSize.Y / 2) - (resultingFieldSize.Y / 2);
                    break;
                case Alignment.BottomCenter:
                    newPositionX = 0;
                    newPositionY = (workspaceSize.Y / 2) - (resultingFieldSize.Y / 2);
                    break;
                case Alignment.BottomRight:
                    newPositionX = -(workspaceSize.X / 2) + (resultingFieldSize.X / 2);
                    newPositionY = (workspaceSize.Y / 2) - (resultingFieldSize.Y / 2);
                    break;
            }

            // The computed shift is added to ResultingOffset's X and Y, and Z comes unchanged from
            // ResultingOffset.
            var resultingOffset = SelectedWorkspaceConfig.ResultingOffset;
            SelectedWorkspaceConfig.WorkspaceOffset.CopyFrom(
                newPositionX + resultingOffset.X,
                newPositionY + resultingOffset.Y,
                resultingOffset.Z
                );
        }
        /// <summary>
        /// Rebuilds the list from the given configurations. The first one marked IsDefault is
        /// selected, otherwise the first in the list. An empty input creates a workspace without
        /// prompting for a name, so a selection always exists.
        /// </summary>
        internal void LoadConfiguration(IList<WorkspaceConfiguration> workspaceConfigurations)
        {
            WorkSpaceConfigurationViewModels.Clear();

            WorkSpaceConfigurationViewModels
                .AddRange(workspaceConfigurations
                .Select(CreateWorkspaceViewModel));

            if (WorkSpaceConfigurationViewModels.Any())
                SelectedWorkspaceConfig = WorkSpaceConfigurationViewModels.FirstOrDefault(x => x.IsDefault) ?? WorkSpaceConfigurationViewModels.First();
            else
                AddWorkspaceConfig(false);

            // Re-evaluated on every load, so the flag follows whichever user is current when the
            // dialog opens.
            HasUserCnfgSysPermission = _permissionManager.IsCurrentUserAllowed("pmConfigureWorkspaces");
        }
        /// <summary>
        /// Clears the caller's list first, then fills it with one configuration per view model in
        /// collection order.
        /// </summary>
        private void GetConfiguration(List<WorkspaceConfiguration> configurations)
        {
            configurations.Clear();
            configurations.AddRange(WorkSpaceConfigurationViewModels.Select(vm => vm.GetConfiguration()));
        }

        /// <summary>
        /// Shows a yes/no confirmation, and only action index 0 removes the workspace. Afterwards
        /// the first remaining workspace is selected, or a fresh one is added if none remain.
        /// Removing the default workspace does not mark another one as default.
        /// </summary>
        private void RemoveWorkspaceConfig()
        {
            _dialogService.ShowSimpleDialog("GeneralDialog",
                GUIResources.Confirmation,
                String.Format(GUIResources.Deletetemplateholder0, SelectedWorkspaceConfig.Name),
                (x) =>
                {
                    if (x.Parameters.TryGetValue<int>("SelectedActionIndex", out var selectedActionIndex) && selectedActionIndex == 0)
                    {
                        WorkSpaceConfigurationViewModels.Remove(SelectedWorkspaceConfig);

                        if (WorkSpaceConfigurationViewModels.Count == 0)
                            AddWorkspaceConfig(false);
                        else
                            SelectedWorkspaceConfig = WorkSpaceConfigurationViewModels.First();
                    }
                },
                ConfirmationType.YesNo);
        }

        /// <summary>
        /// Round-trips the selected workspace through GetConfiguration and
        /// CreateWorkspaceViewModel, so the copy is built exactly like a loaded configuration. Its
        /// name gets a numeric suffix via GetUniqueDuplicateName.
        /// </summary>
        private void DuplicateWorkspaceConfig()
        {
            var currentConfig = SelectedWorkspaceConfig.GetConfiguration();
            currentConfig.Name = GetUniqueDuplicateName(currentConfig.Name);
            var config = CreateWorkspaceViewModel(currentConfig);
            WorkSpaceConfigurationViewModels.Add(config);
            SelectedWorkspaceConfig = config;
        }

        /// <summary>
        /// With queryName, the name prompt reopens with the generated name until an unused name is
        /// entered. Comparison is exact and case-sensitive, and a blank or whitespace entry cancels
        /// without adding anything. Without queryName the generated name is used directly.
        /// </summary>
        private void AddWorkspaceConfig(bool queryName = true)
        {
            var originalName = GetUniqueName();
            var name = originalName;
            if (queryName)
            {
                var usedNames = WorkSpaceConfigurationViewModels.Select(x => x.Name).ToHashSet();
                do
                {
                    name = _dialogCoordinator.ShowModalInputExternal(this, string.Empty, GUIResources.Name, new MetroDialogSettings { DefaultText = originalName });
                    if (string.IsNullOrWhiteSpace(name))
                        return;
                }
                while (usedNames.Contains(name));
                
            }

            // A new workspace starts in single-head mode, not default, with matching workspace
            // size and fresh optimization settings.
            var config = _workspaceViewModelFactory();
            config.MultiHeadMode = MultiHeadMode.Single;
            config.ValidateDefault = ValidateDefault;
            config.IsDefault = false;
            config.Name = name;
            config.UseMatchingWorkspaceSize = true;
            config.OptimizationSettings = new OptimizationSettings();

            // The scanner view models must be generated before the first one can be preselected.
            // With no scanners, none is selected.
            config.GenerateScanControllerViewModels();
            if (config.ScanControllerViewModels.Any())
                config.ScanControllerViewModels.First().IsSelected = true;

            WorkSpaceConfigurationViewModels.Add(config);
            SelectedWorkspaceConfig = config;
        }
        /// <summary>
        /// Maps a stored configuration onto a new view model. Scanner settings are matched by
        /// plugin ShortLabel, and the tiling overlap is recovered from the scanners' tiling bounds.
        /// Workspace size and offset are assigned last.
        /// </summary>
        private WorkspaceViewModel CreateWorkspaceViewModel(WorkspaceConfiguration config)
        {
            var workspaceViewModel = _workspaceViewModelFactory();
            workspaceViewModel.MultiHeadMode = config.MultiHeadMode;
            workspaceViewModel.HomePositionMode = config.HomePositionMode;
            workspaceViewModel.IsDefault = config.IsDefault;
            workspaceViewModel.MotfSettings = config.MotfSettings;
            workspaceViewModel.IntersectedSize = config.IntersectedField.Size.ToBindablePoint();
            workspaceViewModel.SurroundingSize = config.UnifiedField.Size.ToBindablePoint();
            workspaceViewModel.IntersectedOffset = config.IntersectedField.Offset.ToBindablePoint();
            workspaceViewModel.SurroundingOffset = config.UnifiedField.Offset.ToBindablePoint();
            workspaceViewModel.Name = config.Name;
            workspaceViewModel.ValidateDefault = ValidateDefault;
            workspaceViewModel.UseMatchingWorkspaceSize = config.UseMatchingWorkspaceSize;
            // The workspace gets its own OptimizationSettings instance, filled by CopyFrom from
            // the stored settings.
            workspaceViewModel.OptimizationSettings = new OptimizationSettings().CopyFrom(config.OptimizationSettings);
            workspaceViewModel.BackgroundPath = config.BackgroundPath;
            workspaceViewModel.NumberOfExecutions = config.NumberOfExecutions;
            workspaceViewModel.Repeat = config.Repeat;
            // EmbedBackground true maps to index 0 and false to index 1.
            workspaceViewModel.ResourceModeIndex = config.EmbedBackground ? 0 : 1;
            workspaceViewModel.CorrectionFileIndex = config.CorrectionFileIndex;
            workspaceViewModel.CornerRadius = config.CornerRadius;

            workspaceViewModel.GenerateScanControllerViewModels();
            foreach (var scanner in workspaceViewModel.ScanControllerViewModels)
            {
                // Matches a stored scanner entry by Name against the plugin's ShortLabel. Scanners
                // without an entry keep their generated defaults. The BasePlugin cast throws if
                // the controller is not a plugin.
                var scannerSettings = config.ScanControllers.FirstOrDefault(x => x.Name == ((BasePlugin)scanner.DeviceControllerViewModel.DeviceController).PluginMetadata.ShortLabel);
                if (scannerSettings != null)
                {
                    // Only X and Y come from the stored offset and home position. Each Z keeps the
                    // value the generated scanner view model already had.
                    scanner.FieldOffset.CopyFrom(scannerSettings.Offset.x, scannerSettings.Offset.y, scanner.FieldOffset.Z);
                    scanner.HomePosition.CopyFrom(scannerSettings.HomePosition.x, scannerSettings.HomePosition.y, scanner.HomePosition.Z);
                    scanner.IsSelected = scannerSettings.IsEnabled;
                    scanner.CornerRadius = new BindablePoint(scannerSettings.CornerRadius);
                }
            }

            // Only in Multi mode with at least one enabled scanner that has tiling bounds.
            // Otherwise TilingOverlap is left untouched.
            if (config.MultiHeadMode == MultiHeadMode.Multi && config.ScanControllers.Any(x => x.IsEnabled && x.TilingBounds.Any()))
            {
                var scancontrollerA = config.ScanControllers.First(x => x.IsEnabled && x.TilingBounds.Any());
                var tilingBoundA = scancontrollerA.TilingBounds[0];

                // B is another enabled scanner with any bound sharing P0.x or P0.y with A's first
                // bound. B's first bound is used, not necessarily the matching one. If no such
                // scanner exists, B is null and TilingOverlap is not set.
                var scancontrollerB = config.ScanControllers.FirstOrDefault(x => x != scancontrollerA && x.IsEnabled && (x.TilingBounds.Any(y => y.P0.x == tilingBoundA.P0.x) || x.TilingBounds.Any(y => y.P0.y == tilingBoundA.P0.y)))?.TilingBounds[0];

                if (scancontrollerB != null)
                {
                    // Half the distance between the two bound origins. Example: A.P0 = (−50, 0)
                    // and B.P0 = (50, 0) give (−50, 0); since |x| > |y|, the X branch uses A's Y
                    // extent for the sign, so P1.y > P0.y yields 50.
                    var overlap = (tilingBoundA.P0 - scancontrollerB.P0) / 2;

                    // Ties between |x| and |y| go to the Y branch.
                    if (Math.Abs(overlap.x) > Math.Abs(overlap.y))
                    {
                        var up = tilingBoundA.P1.y - tilingBoundA.P0.y > 0 ? -1 : 1;
                        workspaceViewModel.TilingOverlap = overlap.x * up;
                    }
                    else
                    {
                        var right = tilingBoundA.P1.x - tilingBoundA.P0.x > 0 ? -1 : 1;
                        workspaceViewModel.TilingOverlap = overlap.y * right;
                    }

                }
            }

            workspaceViewModel.WorkspaceSize = config.Workspace.Size.ToBindablePoint();
            workspaceViewModel.WorkspaceOffset = config.Workspace.Offset.ToBindablePoint();

            return workspaceViewModel;
        }

        /// <summary>
        /// Excludes the current name from the used set, so re-entering it is accepted. A duplicate
        /// reopens the prompt, and a blank or whitespace entry cancels without renaming.
        /// </summary>
        private void RenameWorkspceConfig()
        {
            var usedNames = WorkSpaceConfigurationViewModels.Select(x => x.Name).ToHashSet();
            usedNames.Remove(SelectedWorkspaceConfig.Name);
            string name;
            do
            {
                name = _dialogCoordinator.ShowModalInputExternal(this, string.Empty, GUIResources.Name, new MetroDialogSettings { DefaultText = SelectedWorkspaceConfig.Name });
                if (string.IsNullOrWhiteSpace(name))
                    return;
            }
            while (usedNames.Contains(name));
            SelectedWorkspaceConfig.Name = name;
        }

        /// <summary>
        /// Called back by a workspace view model. When that workspace is default, IsDefault is
        /// cleared on all the others. A non-default workspace changes nothing, so zero defaults is
        /// possible.
        /// </summary>
        private void ValidateDefault(WorkspaceViewModel workspaceViewModel)
        {
            if (_isValidating)
                return;
            _isValidating = true;
            if (workspaceViewModel.IsDefault)
            {
                //Ensure only one Default workspace remains
                var otherWorkspaceVm = WorkSpaceConfigurationViewModels.Where(x => x != workspaceViewModel).ToList();
                foreach (var workspaceVm in otherWorkspaceVm)
                    workspaceVm.IsDefault = false;
            }
            _isValidating = false;
        }

        /// <summary>
        /// Returns the first unused name from "Configuration", "Configuration 1", "Configuration
        /// 2", and so on. For example, with the first two taken it returns "Configuration 2".
        /// </summary>
        private string GetUniqueName()
        {
            var name = "Configuration";
            var counter = 0;
            while (WorkSpaceConfigurationViewModels.Any(x => x.Name == name))
            {
                name = $"Configuration {++counter}";
            }

            return name;
        }

        /// <summary>
        /// Starts the file picker in the last used background directory from the user-level Gui
        /// configuration if that directory still exists, else with an empty directory. Cancelling
        /// with no path returns without changes.
        /// </summary>
        private void OnSetBackground()
        {
            var guiConfig = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true) ?? new GuiConfiguration();
            var lastUsedDir = guiConfig.LastUsedBackgroundPath ?? string.Empty;
            var initialDirectory = Directory.Exists(lastUsedDir) ? lastUsedDir : "";
            var paths = _dialogService.ShowOpenFileDialog(GUIResources.Selectbitmap, string.Empty, string.Empty, initialDirectory, "all|*.*|Bitmaps|*.jpg;*.jpeg;*.png;*.bmp;*.exif;*.gif", false, false);
            if (!paths.Any())
                return;

            // Only the first returned path is used.
            SelectedWorkspaceConfig.BackgroundPath = paths[0];

            // Stores the chosen file's directory back in the user-level Gui configuration so the
            // next picker starts there.
            guiConfig.LastUsedBackgroundPath = Path.GetDirectoryName(SelectedWorkspaceConfig.BackgroundPath);
            _markerAPI.ConfigurationManager.SaveConfiguration(guiConfig, "Gui", ConfigurationLevel.User, null, true);
        }

        /// <summary>
        /// Appends "_1", "_2", … until the name is unused. For example, "Line" with "Line_1" taken
        /// gives "Line_2". An existing suffix is not stripped, so duplicating "Line_1" gives
        /// "Line_1_1".
        /// </summary>
        private string GetUniqueDuplicateName(string originalName)
        {
            int suffix = 1;
            string newName = originalName + "_" + suffix;

            while (WorkSpaceConfigurationViewModels.Select(vm => vm.Name).Contains(newName))
            {
                suffix++;
                newName = originalName + "_" + suffix;
            }

            return newName;
        }

        /// <summary>
        /// Refreshed by LoadConfiguration from the permission manager.
        /// </summary>
        public bool HasUserCnfgSysPermission { get => _hasUserCnfgSysPermission; set => SetProperty(ref _hasUserCnfgSysPermission, value); }
        /// <summary>
        /// Set only when the dialog opens with a ShowScannerCornerRadius parameter, and false
        /// otherwise.
        /// </summary>
        public bool ShowScannerCornerRadius { get => _showScannerCornerRadius; set => SetProperty(ref _showScannerCornerRadius, value); }
        #region private
        private bool _hasUserCnfgSysPermission;
        private bool _correctionFileIndexEnabled;
        private bool _showScannerCornerRadius;
        /// <summary>
        /// Both tabs start visible unless the opening parameters say otherwise.
        /// </summary>
        private bool _showMotfTab = true;
        private bool _showOptimizationTab = true;
        #endregion
    }
}
