using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.Job;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The main view's logic: the job documents, the docking layout (through the delegates the
    /// view hands in), custom UI panes and help.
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

        public MainViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, IContainerExtension container,
            CustomUIService customUIService, CustomUIFactory customUIFactory)
        {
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
        }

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
        }

        /// <summary>
        /// The view is loaded: its layout is restored and the custom UIs loaded at the start get
        /// their panes.
        /// </summary>
        public void OnMainWindowLoaded()
        {
            InitializeLayoutConfigurationDelegate?.Invoke();
            var customUIs = _customUIService.CustomUIs
                .Select(x => (x.Name, x.Title, _customUIFactory.Create(x.Type), x.Key))
                .ToList();
            if (customUIs.Any())
                AddCustomUIsDelegate?.Invoke(customUIs);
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

        private void ChangeJob(bool? isFlagged)
        {
            if (ActiveContent is MainWorkspaceViewModel workspace && workspace.JobDefinition != null)
                _eventAggregator.GetEvent<ActiveJobChangedEvent>().Publish(workspace.JobDefinition);
        }
    }
}
