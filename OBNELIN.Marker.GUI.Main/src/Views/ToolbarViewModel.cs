/*
 * Backs the menu and tool bar: its commands publish job events, open the job file dialog, show the
 * users and roles dialog or forward to the main view model. Permission state arrives by events.
 * The initialize event sets whether the permission file is valid, and the user-changed event makes
 * the users and roles command re-query. Both are handled on the UI thread. The custom UI menu
 * entries are copied from the service only when RefreshCustomUIs is called.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// The menu and tool bar (MenubarView and ToolbarView share it): jobs, users and roles,
    /// preferences and the custom UIs loaded at the start.
    /// </summary>
    public class ToolbarViewModel : BindableBase
    {
        private readonly MarkerAPI _markerAPI;
        private readonly IEventAggregator _eventAggregator;
        private readonly ObrotorPermissionManager _permissionManager;
        private readonly CustomUIService _customUIService;
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Starts true, so the users and roles command depends only on the user's rights until the
        /// initialize event arrives.
        /// </summary>
        private bool _isPermissionValid = true;

        public ToolbarViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, ObrotorDialogService dialogService,
            ObrotorPermissionManager permissionManager, CustomUIService customUIService, MainViewModel mainViewModel)
        {
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;
            _permissionManager = permissionManager;
            _customUIService = customUIService;
            _mainViewModel = mainViewModel;
            DialogService = dialogService;
            // When no configuration is returned, the icon size is 16.
            IconSize = markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true)?.Toolbar.IconSize ?? 16;

            NewJobCommand = new DelegateCommand(() => _eventAggregator.GetEvent<CreateJobEvent>().Publish(true));
            OpenJobCommand = new DelegateCommand(OpenJob);
            SaveJobCommand = new DelegateCommand(() => _eventAggregator.GetEvent<SaveJobEvent>().Publish((null, string.Empty, false)));
            ShowPermissionManagerCommand = new DelegateCommand(ShowPermissionManager, CanShowPermissionManager);
            // A custom UI entry passes its pane tag (Item1) to the main view model's show command.
            ShowCustomUICommand = new DelegateCommand<string>(x => _mainViewModel.ShowControlCommand.Execute(x));

            // UI-thread delivery lets the handlers raise CanExecuteChanged and show a message
            // whatever thread published the event.
            eventAggregator.GetEvent<InitializePermissionEvent>().Subscribe(OnInitializePermission, ThreadOption.UIThread);
            eventAggregator.GetEvent<UserPermissionsChangedEvent>().Subscribe(() => ShowPermissionManagerCommand.RaiseCanExecuteChanged(), ThreadOption.UIThread);
        }

        public ObrotorDialogService DialogService { get; }

        /// <summary>The main view's state (the tool bar is blocked with it).</summary>
        public MainViewModel MainViewModel => _mainViewModel;

        public int IconSize { get; }

        /// <summary>The custom UIs' pane tags (Item1) and titles (Item2), for the menu; a Tuple, whose properties WPF binds.</summary>
        public ObservableCollection<Tuple<string, string>> CustomUIs { get; } = new ObservableCollection<Tuple<string, string>>();

        public ICommand NewJobCommand { get; }
        public ICommand OpenJobCommand { get; }
        public ICommand SaveJobCommand { get; }
        /// <summary>
        /// Read from the main view model on each access, so the tool bar and the main view run the
        /// same command.
        /// </summary>
        public ICommand ConfigureDevicesCommand => _mainViewModel.ConfigureDevicesCommand;
        public DelegateCommand ShowPermissionManagerCommand { get; }
        public ICommand ShowCustomUICommand { get; }

        /// <summary>Takes the custom UIs that were loaded after this view model was made.</summary>
        public void RefreshCustomUIs()
        {
            // Clearing first makes repeated calls replace the list instead of appending
            // duplicates.
            CustomUIs.Clear();
            foreach (var customUI in _customUIService.CustomUIs)
                CustomUIs.Add(Tuple.Create(customUI.Name, customUI.Title));
        }

        private void OpenJob()
        {
            // Each returned file is opened by its own event, and a null result opens nothing.
            var files = DialogService.ShowOpenFileDialog("Open", string.Empty, ".rg", _markerAPI.ConfigurationManager.UserDirectory, "Job (*.rg)|*.rg", true);
            foreach (var file in files ?? Enumerable.Empty<string>())
                _eventAggregator.GetEvent<OpenJobEvent>().Publish((file, false));
        }

        /// <summary>Users and roles are managed only with valid permissions and by a user allowed to.</summary>
        private bool CanShowPermissionManager() =>
            _isPermissionValid && (_permissionManager.IsCurrentUserAllowed("pmAssignRolesToUsers") || _permissionManager.IsCurrentUserAllowed("pmDefineRoles"));

        private void ShowPermissionManager()
        {
            // The dialog is opened by name with OK and Cancel. No callback is passed; the dialog's
            // own action stores the edited permissions.
            DialogService.ShowDialog("PermissionManager", new DialogParameters
            {
                { "InternalTitle", "Users and roles" },
                { "ConfirmationType", ConfirmationType.OkCancel },
            }, null);
        }

        private void OnInitializePermission(bool isValid)
        {
            // Kept so CanShowPermissionManager can combine it with the user's rights. Raising
            // CanExecuteChanged makes bound buttons re-query at once.
            _isPermissionValid = isValid;
            ShowPermissionManagerCommand.RaiseCanExecuteChanged();
            if (!isValid)
                DialogService.ShowMessage("Permission", $"The permission file {_permissionManager.PermissionFilePath} is not valid.");
        }
    }
}
