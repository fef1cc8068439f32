using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.Job;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The main view's logic: the job documents (created, opened, saved, closed and made active on
    /// the job events), the docking layout (through the delegates the view hands in), custom UI
    /// panes and help.
    /// </summary>
    public class MainViewModel : BindableBase
    {
        public const string LayoutFileName = "Layout.xml";

        private readonly MarkerAPI _markerAPI;
        private readonly IEventAggregator _eventAggregator;
        private readonly CustomUIService _customUIService;
        private readonly CustomUIFactory _customUIFactory;
        private object _activeContent;
        private Dictionary<string, bool> _controlsVisibility = new Dictionary<string, bool>();
        private readonly JobDefinitionService _jobDefinitionService;
        private readonly Func<MainWorkspaceViewModel> _mainWorkspaceViewModelFactory;
        /// <summary>The file each open job was opened from or saved to.</summary>
        private readonly Dictionary<JobDefinition, string> _jobFilePaths = new Dictionary<JobDefinition, string>();
        private readonly List<string> _recentDocuments = new List<string>();
        private int _newJobCount;
        private bool _isGuiBlocked;
        private bool _canUnblockGui;

        public MainViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, IContainerExtension container,
            CustomUIService customUIService, CustomUIFactory customUIFactory, JobDefinitionService jobDefinitionService,
            Func<MainWorkspaceViewModel> mainWorkspaceViewModelFactory)
        {
            _jobDefinitionService = jobDefinitionService;
            _mainWorkspaceViewModelFactory = mainWorkspaceViewModelFactory;
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;
            _customUIService = customUIService;
            _customUIFactory = customUIFactory;
            // The device configuration gets its own service, so its dialogs keep their own owner.
            DialogService = container.Resolve<ObrotorDialogService>();
            ConfigureDevicesDialogService = container.Resolve<ObrotorDialogService>();

            ChangeJobCommand = new DelegateCommand<bool?>(ChangeJob);
            ShowControlCommand = new DelegateCommand<string>(x => ShowControlDelegate?.Invoke(x));
            SaveLayoutCommand = new DelegateCommand(() => SaveLayoutConfigurationDelegate?.Invoke());
            OpenLayoutCommand = new DelegateCommand(() => OpenLayoutConfigurationDelegate?.Invoke());
            ResetLayoutCommand = new DelegateCommand<LayoutType?>(x => ResetToDefaultLayoutConfigurationDelegate?.Invoke(x));
            ConfigureDevicesCommand = new DelegateCommand(() => ConfigureDevicesDialogService.ShowDialog("ConfigureDevices", new DialogParameters
            {
                { "InternalTitle", "Devices" },
                { "ConfirmationType", ConfirmationType.Ok },
            }, null));

            // The job requests of the tool bar, the job tree, the parameter finder and the remote
            // interface; handled at once, as their publishers read the active job right after.
            _eventAggregator.GetEvent<CreateJobEvent>().Subscribe(_ => CreateJob());
            _eventAggregator.GetEvent<OpenJobEvent>().Subscribe(x => OpenJob(x.FilePath));
            _eventAggregator.GetEvent<SaveJobEvent>().Subscribe(x => SaveJob(x.Job ?? _jobDefinitionService.ActiveJobDefinition, x.FilePath));
            _eventAggregator.GetEvent<CloseJobEvent>().Subscribe(x => CloseJob(x.Job));
            _eventAggregator.GetEvent<ChangeActiveJobEvent>().Subscribe(label => ActivateJob(Documents.FirstOrDefault(x => x.JobDefinition.Label == label)));
            _eventAggregator.GetEvent<ChangeActiveJobFromPathEvent>().Subscribe(x => ActivateJob(
                Documents.FirstOrDefault(y => !string.IsNullOrEmpty(x.FilePath) && _jobFilePaths.TryGetValue(y.JobDefinition, out var path) && IsSamePath(path, x.FilePath))
                ?? Documents.FirstOrDefault(y => y.JobDefinition.Label == x.Label)));
            // The start-up settings choose a layout preset.
            _eventAggregator.GetEvent<ResetLayoutEvent>().Subscribe(x => ResetLayoutCommand.Execute(x.LayoutType), ThreadOption.UIThread);
            // Messages of the plug-ins and tools (focus finder, click and teach), shown over the main view.
            _eventAggregator.GetEvent<ShowModalMessageEvent>().Subscribe(x => DialogService.ShowMessage(x.Title, x.Message), ThreadOption.UIThread);
            // The remote interface blocks the GUI (the user may unblock it when the request allows)
            // and unblocks it; it waits for the answers.
            UnblockGuiCommand = new DelegateCommand(UnblockGui).ObservesCanExecute(() => CanUnblockGui);
            _eventAggregator.GetEvent<BlockGuiEvent>().Subscribe(allowGuiToUnblock =>
            {
                CanUnblockGui = allowGuiToUnblock;
                IsGuiBlocked = true;
                _eventAggregator.GetEvent<GuiBlockedEvent>().Publish();
            }, ThreadOption.UIThread);
            _eventAggregator.GetEvent<UnblockGuiEvent>().Subscribe(UnblockGui, ThreadOption.UIThread);
            // Help ("?" of a pane or a dialog) opens the topic in the manual.
            _eventAggregator.GetEvent<ShowHelpEvent>().Subscribe(ShowHelp, ThreadOption.UIThread);
            // With the application's own authentication the start asks for a local user's login.
            _eventAggregator.GetEvent<LoginObrotorEvent>().Subscribe(() => DialogService.ShowDialog("Login", new DialogParameters
            {
                { "InternalTitle", "Login" },
                { "ConfirmationType", ConfirmationType.OkCancel },
            }, null), ThreadOption.UIThread);
        }

        /// <summary>The open jobs, one document pane each.</summary>
        public ObservableCollection<MainWorkspaceViewModel> Documents { get; } = new ObservableCollection<MainWorkspaceViewModel>();

        public ObrotorDialogService DialogService { get; }
        public IDialogService ConfigureDevicesDialogService { get; }

        /// <summary>The user's saved docking layout.</summary>
        public string LayoutFilePath => Path.Combine(_markerAPI.ConfigurationManager.UserDirectory ?? string.Empty, LayoutFileName);

        public Action InitializeLayoutConfigurationDelegate { get; set; }
        public Action SaveLayoutConfigurationDelegate { get; set; }
        public Action OpenLayoutConfigurationDelegate { get; set; }
        public Action<string> ShowControlDelegate { get; set; }
        public Func<Dictionary<string, bool>> GetControlsVisibilityDelegate { get; set; }
        public Action<string, string> UpdateControlTitleDelegate { get; set; }
        public Action SetActivePaneDelegate { get; set; }
        public Action<LayoutType?> ResetToDefaultLayoutConfigurationDelegate { get; set; }
        public Action<IList<(string SerializationTag, string Title, object Content, string HelpId)>> AddCustomUIsDelegate { get; set; }

        public ICommand ChangeJobCommand { get; }
        public ICommand ShowControlCommand { get; }
        public ICommand SaveLayoutCommand { get; }
        public ICommand OpenLayoutCommand { get; }
        public ICommand ResetLayoutCommand { get; }
        public ICommand ConfigureDevicesCommand { get; }
        public ICommand UnblockGuiCommand { get; }

        /// <summary>The remote interface has blocked the main view.</summary>
        public bool IsGuiBlocked
        {
            get => _isGuiBlocked;
            private set
            {
                SetProperty(ref _isGuiBlocked, value);
                RaisePropertyChanged(nameof(IsGuiUnblocked));
            }
        }

        public bool IsGuiUnblocked => !IsGuiBlocked;

        public bool CanUnblockGui
        {
            get => _canUnblockGui;
            private set => SetProperty(ref _canUnblockGui, value);
        }

        /// <summary>The job document (a MainWorkspaceViewModel) that is active in the docking.</summary>
        public object ActiveContent
        {
            get => _activeContent;
            set => SetProperty(ref _activeContent, value);
        }

        /// <summary>Which tool panes are shown, by serialization tag.</summary>
        public Dictionary<string, bool> ControlsVisibility
        {
            get => _controlsVisibility;
            private set => SetProperty(ref _controlsVisibility, value);
        }

        /// <summary>The files the program was started with.</summary>
        public IList<string> Files { get; } = new List<string>();

        /// <summary>
        /// Called once when the GUI is initialized: the files given at the start are opened as jobs.
        /// </summary>
        public void Initialize(IList<string> files)
        {
            foreach (var file in files)
                Files.Add(file);
            foreach (var file in Files.Where(File.Exists))
                _eventAggregator.GetEvent<OpenJobEvent>().Publish((file, false));
            // The GUI always has an active job.
            if (!Documents.Any())
                CreateJob();
        }

        /// <summary>
        /// The view is loaded: its layout is restored and the custom UIs loaded at the start get
        /// their panes.
        /// </summary>
        public void OnMainWindowLoaded()
        {
            InitializeLayoutConfigurationDelegate?.Invoke();
            var customUIs = _customUIService.CustomUIs
                .Select(x => (x.Name, x.Title, CreateCustomUI(x.Type), x.Key))
                .ToList();
            if (customUIs.Any())
                AddCustomUIsDelegate?.Invoke(customUIs);
        }

        /// <summary>
        /// The view is resolved from the container; one that brings no DataContext gets the view
        /// model the locator names for it (e.g. ClickAndTeachView gets ClickAndTeachViewModel), as
        /// the region views do.
        /// </summary>
        private object CreateCustomUI(Type customUIType)
        {
            var customUI = _customUIFactory.Create(customUIType);
            if (customUI is FrameworkElement view && view.DataContext == null && ViewModelLocator.GetAutoWireViewModel(view) == null)
                ViewModelLocator.SetAutoWireViewModel(view, true);
            return customUI;
        }

        public void UpdateControlsVisibility(Dictionary<string, bool> controlsVisibility)
        {
            ControlsVisibility = controlsVisibility;
        }

        /// <summary>A job document asks to be closed; the job logic decides (it may ask to save).</summary>
        public void OnJobClosing((JobDefinition Job, bool Flag) job, bool isUserRequest)
        {
            _eventAggregator.GetEvent<CloseJobEvent>().Publish(job);
        }

        public void OnHelpShowing(string helpId)
        {
            _eventAggregator.GetEvent<ShowHelpEvent>().Publish(helpId);
        }

        /// <summary>
        /// Opens the manual (the PDF in the program's Documentation folder) at the topic's named
        /// destination; without one the user is told.
        /// </summary>
        private void ShowHelp(string helpId)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Documentation");
            var manual = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pdf").FirstOrDefault() : null;
            if (manual == null)
            {
                DialogService.ShowMessage("Help", "Documentation not found.");
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { UseShellExecute = true, FileName = new Uri(manual).AbsoluteUri + "#" + helpId });
        }

        private void UnblockGui()
        {
            IsGuiBlocked = false;
            _eventAggregator.GetEvent<GuiUnblockedEvent>().Publish();
        }

        private void ChangeJob(bool? isFlagged)
        {
            if (ActiveContent is MainWorkspaceViewModel workspace && workspace.JobDefinition != null)
            {
                _jobDefinitionService.ActiveJobDefinitionTuple = (workspace.JobDefinition, workspace.UndoRedoManager);
                _jobDefinitionService.ActiveJobPath = _jobFilePaths.TryGetValue(workspace.JobDefinition, out var path) ? path : string.Empty;
                _jobDefinitionService.SelectedItems.Clear();
                _eventAggregator.GetEvent<ActiveJobChangedEvent>().Publish(workspace.JobDefinition);
            }
        }

        private void ActivateJob(MainWorkspaceViewModel workspace)
        {
            if (workspace == null)
                return;
            ActiveContent = workspace;
            SetActivePaneDelegate?.Invoke();
            ChangeJob(false);
        }

        private void AddJob(JobDefinition job)
        {
            var workspace = _mainWorkspaceViewModelFactory();
            workspace.JobDefinition = job;
            workspace.UndoRedoManager = _markerAPI.CreateUndoRedoManager<JobDefinition>();
            _jobDefinitionService.Jobs.Add(job);
            Documents.Add(workspace);
            ActivateJob(workspace);
        }

        private void CreateJob()
        {
            AddJob(_markerAPI.JobManager.CreateNewJob($"Job{++_newJobCount}"));
        }

        /// <summary>
        /// A job already open from the file is made active; otherwise the file is loaded as a new
        /// document.
        /// </summary>
        private void OpenJob(string filePath)
        {
            var open = Documents.FirstOrDefault(x => _jobFilePaths.TryGetValue(x.JobDefinition, out var path) && IsSamePath(path, filePath));
            if (open != null)
            {
                ActivateJob(open);
                return;
            }

            JobDefinition job;
            try
            {
                job = _markerAPI.JobManager.LoadJob(filePath)?.JobDefinition;
            }
            catch (Exception exception)
            {
                _markerAPI.Logger.Error($"Opening {filePath} failed: {exception}");
                DialogService.ShowMessage("Open", exception.Message);
                return;
            }

            if (job == null)
                return;
            _jobFilePaths[job] = filePath;
            AddJob(job);
            AddRecentDocument(filePath);
        }

        /// <summary>
        /// Saves the job to the given file, else to the file it came from, else to a file the
        /// user picks.
        /// </summary>
        private void SaveJob(JobDefinition job, string filePath)
        {
            if (job == null)
                return;
            if (string.IsNullOrWhiteSpace(filePath))
                _jobFilePaths.TryGetValue(job, out filePath);
            if (string.IsNullOrWhiteSpace(filePath))
                filePath = DialogService.ShowSaveFileDialog("Save", job.Label + ".rg", ".rg", _markerAPI.ConfigurationManager.UserDirectory, "Job (*.rg)|*.rg");
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            try
            {
                _markerAPI.JobManager.SaveJob(job, filePath);
            }
            catch (Exception exception)
            {
                _markerAPI.Logger.Error($"Saving {filePath} failed: {exception}");
                DialogService.ShowMessage("Save", exception.Message);
                return;
            }

            _jobFilePaths[job] = filePath;
            if (job == _jobDefinitionService.ActiveJobDefinition)
                _jobDefinitionService.ActiveJobPath = filePath;
            AddRecentDocument(filePath);
        }

        /// <summary>
        /// Closes the job, or every job when none is given. Another open job becomes active; when
        /// none is left a new one is created.
        /// </summary>
        private void CloseJob(JobDefinition job)
        {
            var workspaces = Documents.Where(x => job == null || x.JobDefinition == job).ToList();
            foreach (var workspace in workspaces)
            {
                Documents.Remove(workspace);
                _jobFilePaths.Remove(workspace.JobDefinition);
                _eventAggregator.GetEvent<JobClosedEvent>().Publish(workspace.JobDefinition);
            }

            if (job == null)
                _eventAggregator.GetEvent<AllJobsClosedEvent>().Publish();

            if (!Documents.Any())
                CreateJob();
            else if (workspaces.Contains(ActiveContent))
                ActivateJob(Documents.Last());
        }

        private void AddRecentDocument(string filePath)
        {
            _recentDocuments.RemoveAll(x => IsSamePath(x, filePath));
            _recentDocuments.Insert(0, filePath);
            if (_recentDocuments.Count > 10)
                _recentDocuments.RemoveAt(10);
            _eventAggregator.GetEvent<RecentDocumentsChangedEvent>().Publish(_recentDocuments.ToList());
        }

        private static bool IsSamePath(string path, string otherPath) =>
            string.Equals(Path.GetFullPath(path), Path.GetFullPath(otherPath), StringComparison.OrdinalIgnoreCase);
    }
}
