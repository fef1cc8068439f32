/*
 * View models for the marker's plug-in panes and dialogs, wired through Prism. Some subscribe to
 * event aggregator events in their constructors and update bound properties from them. Others read
 * dialog parameters when opened and write results back under string keys, so the opener and the
 * result reader must use the same names. The status bar gathers notifications, warnings and device
 * errors into one message that a one-shot timer can clear. The device and job element directories
 * build sorted groups from the plug-in map. The pen set view model edits the pen set held by
 * SharedPenSetService and publishes PenAddedEvent after each add or remove.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using GongSolutions.Wpf.DragDrop;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// The status bar: shows the last notification and clears it after its interval when it asks to.
    /// </summary>
    public class StatusBarViewModel : BindableBase
    {
        /// <summary>
        /// AutoReset false makes the timer fire once per Start. With no SynchronizingObject,
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the clearing sets Message
        /// off the UI thread.
        /// </summary>
        private readonly Timer _clearTimer = new Timer { AutoReset = false };
        private string _message;
        private StatusBarNotification.NotificationType _type;

        public string Message { get => _message; set => SetProperty(ref _message, value); }
        public StatusBarNotification.NotificationType Type { get => _type; set => SetProperty(ref _type, value); }

        public StatusBarViewModel(IEventAggregator eventAggregator)
        {
            // Only the message is cleared; Type keeps the last notification's type.
            _clearTimer.Elapsed += (_, _) => Message = null;
            eventAggregator.GetEvent<AddNotificationEvent>().Subscribe(OnNotificationAdded);
            // The marking pane's warnings ("Laser not armed") and the devices' errors (a scan head
            // in error, a laser alarm) are shown here too.
            eventAggregator.GetEvent<NotifyEvent<string>>().Subscribe(x => OnNotificationAdded(new StatusBarNotification { Message = x.Content, Type = StatusBarNotification.NotificationType.Warning }));
            // Only events whose IsError is true pass the filter. The handler runs on the
            // publisher's thread, and false is keepSubscriberReferenceAlive, so Prism holds the
            // subscriber weakly. The text is the controller label, a colon and the error type; a
            // null controller or metadata gives text that starts with ": ".
            eventAggregator.GetEvent<HandleErrorEvent>().Subscribe(x => OnNotificationAdded(new StatusBarNotification
            {
                Message = $"{x.SourceController?.PluginMetadata?.ShortLabel}: {x.ErrorType}",
                Type = StatusBarNotification.NotificationType.Error,
            }), ThreadOption.PublisherThread, false, x => x.IsError);
        }

        private void OnNotificationAdded(StatusBarNotification notification)
        {
            // Stopping first cancels the pending clear of the previous notification, so its timer
            // cannot wipe the newer message.
            _clearTimer.Stop();
            Type = notification.Type;
            Message = notification.Message;
            // A notification without AutoClear, or with an interval of zero or less, stays until
            // the next one replaces it. The guard also matters because System.Timers.Timer rejects
            // an Interval of zero or less with an exception.
            if (!notification.AutoClear || notification.Interval <= 0) return;
            _clearTimer.Interval = notification.Interval;
            _clearTimer.Start();
        }
    }

    /// <summary>
    /// The device plug-ins that can be added, grouped by their interface type; one dragged onto the
    /// active devices (ActiveDevicesViewModel.Drop) becomes an active device.
    /// </summary>
    public class DeviceDirectoryViewModel : BindableBase
    {
        public ObservableCollection<DeviceControllerMetadataGroup> DeviceGroups { get; } = new ObservableCollection<DeviceControllerMetadataGroup>();

        public DeviceDirectoryViewModel(IDictionary<Type, IDictionary<Type, Metadata>> pluginMap)
        {
            // Only plug-in map entries whose key is BaseDeviceController or derives from it become
            // groups, ordered by the type's short name. Each group shows the full type name and
            // holds that type's metadata sorted by ShortLabel.
            foreach (var category in pluginMap.Where(x => typeof(BaseDeviceController).IsAssignableFrom(x.Key)).OrderBy(x => x.Key.Name))
                DeviceGroups.Add(new DeviceControllerMetadataGroup
                {
                    InterfaceType = category.Key.FullName,
                    DeviceControllerMetadatas = category.Value.Values.OrderBy(x => x.ShortLabel).ToList()
                });
        }

        /// <summary>Whether the metadata passes the group's filter: "" all, "X" labels with X, "!X" labels without X.</summary>
        public static bool IsShown(Metadata metadata, Tuple<string, string> filter)
        {
            // A null filter, or a null second item, counts as empty and shows everything. Example:
            // "!laser" hides labels containing "laser" in any letter case, while "Laser" shows
            // only those labels.
            var text = filter?.Item2 ?? "";
            if (text.Length == 0) return true;
            var negate = text.StartsWith("!");
            // A null ShortLabel makes the lifted comparison false, so that item is hidden by a
            // plain filter and shown by a negated one. A lone "!" searches for the empty string,
            // which IndexOf finds at 0 in every non-null label, so it hides every labelled item.
            var contained = metadata.ShortLabel?.IndexOf(negate ? text.Substring(1) : text, StringComparison.OrdinalIgnoreCase) >= 0;
            return negate ? !contained : contained;
        }
    }

    /// <summary>The active devices and the device directory side by side.</summary>
    public class ConfigureDevicesViewModel : BindableBase
    {
        public DeviceDirectoryViewModel DeviceDirectoryViewModel { get; }
        public ActiveDevicesViewModel ActiveDevicesViewModel { get; }

        public ConfigureDevicesViewModel(DeviceDirectoryViewModel deviceDirectoryViewModel, ActiveDevicesViewModel activeDevicesViewModel)
        {
            DeviceDirectoryViewModel = deviceDirectoryViewModel;
            ActiveDevicesViewModel = activeDevicesViewModel;
        }
    }

    /// <summary>
    /// The pens of the active pen set (the job's or the selected element's): add, remove, copy and paste.
    /// </summary>
    public class SharedPenSetViewModel : BindableBase
    {
        private readonly SharedPenSetService _sharedPenSetService;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Starts as an empty args object, so bindings have a value before the first
        /// RefreshSharedPenSetEvent arrives.
        /// </summary>
        private SharedPenSetRefreshingEventArgs _refreshingEventArgs = new SharedPenSetRefreshingEventArgs();

        /// <summary>
        /// Read through the service on each access, so it always returns the service's current
        /// active pen set view model.
        /// </summary>
        public PenSetViewModel PenSetViewModel => _sharedPenSetService.ActivePenSetViewModel;
        /// <summary>The name, level, neighbours and pens in use the job view last published for the active pen set.</summary>
        public SharedPenSetRefreshingEventArgs RefreshingEventArgs { get => _refreshingEventArgs; private set => SetProperty(ref _refreshingEventArgs, value); }
        public ICommand AddPenCommand { get; }
        public ICommand RemovePensCommand { get; }
        public ICommand ShowSystemPenSetsCommand { get; }

        public SharedPenSetViewModel(SharedPenSetService sharedPenSetService, IEventAggregator eventAggregator, IDialogService dialogService)
        {
            _sharedPenSetService = sharedPenSetService;
            _eventAggregator = eventAggregator;
            AddPenCommand = new DelegateCommand(AddPen);
            RemovePensCommand = new DelegateCommand(RemovePens);
            // Opens the system pen set dialog by name with no parameters and ignores its result.
            ShowSystemPenSetsCommand = new DelegateCommand(() => dialogService.ShowDialog("ShowPenSetUIRequest", new DialogParameters(), _ => { }));
            // The switch event's payload is ignored. Raising PropertyChanged makes bindings
            // re-read PenSetViewModel from the service.
            eventAggregator.GetEvent<PenSetSwitching>().Subscribe(_ => RaisePropertyChanged(nameof(PenSetViewModel)));
            eventAggregator.GetEvent<RefreshSharedPenSetEvent>().Subscribe(x => RefreshingEventArgs = x);
        }

        /// <summary>Adds a pen with the next free number.</summary>
        private void AddPen()
        {
            var penSet = PenSetViewModel.PenSet;
            if (penSet == null) return;
            // The next number is one above the highest existing key, not the first gap: pens 1, 2
            // and 5 give 6. A set without pens (HasPen false) starts at 1.
            var penNumber = penSet.HasPen ? penSet.PenMap.Keys.Max() + 1 : 1;
            // The pen returned by AddPen is wrapped in a view model under the same number, so the
            // list and the set stay in step.
            PenSetViewModel.GenerateMarkerPenViewModel(penSet.AddPen(penNumber, new MarkerPen()), penNumber);
            _eventAggregator.GetEvent<PenAddedEvent>().Publish(PenSetViewModel);
        }

        private void RemovePens()
        {
            // ToList takes a snapshot of the selection first, so the loop does not enumerate the
            // collection it removes from. Each pen is removed from both the set and the list.
            foreach (var markerPenViewModel in PenSetViewModel.MarkerPenViewModels.Where(x => x.IsSelected).ToList())
            {
                PenSetViewModel.PenSet.RemovePen(markerPenViewModel.PenNumber);
                PenSetViewModel.MarkerPenViewModels.Remove(markerPenViewModel);
            }
            // PenAddedEvent is also published after a removal, once per call, even when nothing
            // was selected.
            _eventAggregator.GetEvent<PenAddedEvent>().Publish(PenSetViewModel);
        }
    }

    /// <summary>
    /// The system pen sets dialog: the pen sets of the system and of the user level.
    /// </summary>
    public class SharedSystemPenSetViewModel : BaseDialogAwareViewModel
    {
        private readonly MarkerAPI _markerAPI;
        private readonly IEventAggregator _eventAggregator;

        public SystemPenSetManagerViewModel SystemPenSetManagerViewModel { get; }
        public SystemPenSetManagerViewModel UserPenSetManagerViewModel { get; }
        public DelegateCommand<ConfigurationLevel?> AddPenSetCommand { get; }

        public SharedSystemPenSetViewModel(MarkerAPI markerAPI, IEventAggregator eventAggregator, SystemPenSetService systemPenSetService)
        {
            _markerAPI = markerAPI;
            _eventAggregator = eventAggregator;
            // Two separate manager view models share one service. One is filled with system-level
            // configuration and the other with user-level configuration when the dialog opens.
            SystemPenSetManagerViewModel = new SystemPenSetManagerViewModel(eventAggregator, systemPenSetService);
            UserPenSetManagerViewModel = new SystemPenSetManagerViewModel(eventAggregator, systemPenSetService);
            // A null level from the view falls back to the user level.
            AddPenSetCommand = new DelegateCommand<ConfigurationLevel?>(x => _eventAggregator.GetEvent<AddPenSetEvent>().Publish(x ?? ConfigurationLevel.User));
        }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            var configurationManager = _markerAPI.ConfigurationManager;
            // Both levels are loaded from the configuration manager on every opening, so each
            // opening shows the stored configuration at that moment.
            SystemPenSetManagerViewModel.LoadConfiguration(configurationManager.LoadApplicationConfiguration(ConfigurationLevel.System).PenSetsConfiguration, ConfigurationLevel.System);
            UserPenSetManagerViewModel.LoadConfiguration(configurationManager.LoadApplicationConfiguration(ConfigurationLevel.User).PenSetsConfiguration, ConfigurationLevel.User);
        }
    }

    /// <summary>Asks for the name of a copied pen set; the result holds it as "Name".</summary>
    public class CopyPenSetViewModel : BaseDialogAwareViewModel
    {
        private string _name;

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // The previous name is kept when no "Name" parameter is passed.
            if (parameters.TryGetValue("Name", out string name)) Name = name;
        }

        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            base.AppendResultParameters(dialogParameters);
            // The caller reads the entered name back under the same "Name" key it passed in.
            dialogParameters.Add("Name", Name);
        }
    }

    /// <summary>Where edited pens are stored: the active pen set, a new pen in it, or the element's own pen set.</summary>
    public enum PenSavingOption
    {
        JobDefinition = 0,
        NewPen = 1,
        JobElement = 2
    }

    /// <summary>
    /// Edits one pen for several pens at once; the result carries the request ID, the pen number and the pen.
    /// </summary>
    public class EditMultiplePensViewModel : BaseDialogAwareViewModel
    {
        /// <summary>
        /// Only echoed: read from "ID" on open and returned under "ID", so the caller can match the
        /// result to its request. It has no public property.
        /// </summary>
        private Guid _id;
        private int _penNumber;
        private MarkerPen _markerPen;
        private MarkerPen _resolvedMarkerPen;
        private bool _hidePenSavingOption;
        private PenSavingOption _penSavingOption;
        private bool _isCopiedToBasePenSet;

        public int PenNumber { get => _penNumber; set => SetProperty(ref _penNumber, value); }
        public MarkerPen MarkerPen { get => _markerPen; set => SetProperty(ref _markerPen, value); }
        public MarkerPen ResolvedMarkerPen { get => _resolvedMarkerPen; set => SetProperty(ref _resolvedMarkerPen, value); }
        public bool ForceRerender { get; set; }
        public bool IsCloned { get; set; }
        public bool HidePenSavingOption { get => _hidePenSavingOption; set => SetProperty(ref _hidePenSavingOption, value); }
        /// <summary>
        /// Defaults to JobDefinition, the enum's zero value.
        /// </summary>
        public PenSavingOption PenSavingOption { get => _penSavingOption; set => SetProperty(ref _penSavingOption, value); }
        public bool IsJobElementPenSet { get; set; }
        public bool CanCopyToBasePenSet { get; set; }
        public bool IsCopiedToBasePenSet { get => _isCopiedToBasePenSet; set => SetProperty(ref _isCopiedToBasePenSet, value); }
        public MarkerPenViewModel MarkerPenViewModel { get; set; }
        public JobDefinition JobDefinition { get; set; }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // Each value is set only when its key is present, so a missing key leaves the value
            // from an earlier opening in place.
            if (parameters.TryGetValue("ID", out Guid id)) _id = id;
            if (parameters.TryGetValue("PenNumber", out int penNumber)) PenNumber = penNumber;
            if (parameters.TryGetValue("MarkerPen", out MarkerPen markerPen)) MarkerPen = markerPen;
            if (parameters.TryGetValue("ResolvedMarkerPen", out MarkerPen resolvedMarkerPen)) ResolvedMarkerPen = resolvedMarkerPen;
            if (parameters.TryGetValue("ForceRerender", out bool forceRerender)) ForceRerender = forceRerender;
            if (parameters.TryGetValue("IsCloned", out bool isCloned)) IsCloned = isCloned;
            if (parameters.TryGetValue("HidePenSavingOption", out bool hide)) HidePenSavingOption = hide;
        }

        /// <summary>
        /// This override adds only ID, PenNumber, MarkerPen and ForceRerender. ResolvedMarkerPen,
        /// IsCloned, the saving option and the copy flags are not added here.
        /// </summary>
        protected override void AppendResultParameters(IDialogParameters dialogParameters)
        {
            base.AppendResultParameters(dialogParameters);
            dialogParameters.Add("ID", _id);
            dialogParameters.Add("PenNumber", PenNumber);
            dialogParameters.Add("MarkerPen", MarkerPen);
            dialogParameters.Add("ForceRerender", ForceRerender);
        }
    }

    /// <summary>Asks whether an undo or redo that reaches past a saved state should go on.</summary>
    public class UndoRedoConfirmationViewModel : BaseDialogAwareViewModel
    {
        private string _message;

        public string Message { get => _message; set => SetProperty(ref _message, value); }

        public override void DoOnDialogOpened(IDialogParameters parameters)
        {
            // Shows whatever text the caller passes. This view model adds no result parameters of
            // its own.
            if (parameters.TryGetValue("Message", out string message)) Message = message;
        }
    }

    /// <summary>The transformation panel of the selected job items.</summary>
    public class TransformationViewModel : BindableBase
    {
        public JobDefinitionService JobDefinitionService { get; }

        public TransformationViewModel(JobDefinitionService jobDefinitionService)
        {
            JobDefinitionService = jobDefinitionService;
        }
    }

    /// <summary>
    /// Loads bitmaps for bitmap job elements, embedded in the job or linked by path; also the
    /// view model of the "ShowBitmapManagerRequest" dialog.
    /// </summary>
    public class BitmapManagerViewModel : BaseDialogAwareViewModel
    {
        private readonly ObrotorDialogService _dialogService;
        private bool _showSelect = true;
        private bool _doEmbed;
        private string _bitmapPath;

        public bool ShowSelect { get => _showSelect; set => SetProperty(ref _showSelect, value); }
        public bool DoEmbed { get => _doEmbed; set => SetProperty(ref _doEmbed, value); }
        public string BitmapPath { get => _bitmapPath; set => SetProperty(ref _bitmapPath, value); }
        public ICommand LoadBitmapCommand { get; }

        public BitmapManagerViewModel(ObrotorDialogService dialogService)
        {
            _dialogService = dialogService;
            // The command passes the current DoEmbed choice back in, while direct callers of
            // OnLoadBitmap set it explicitly.
            LoadBitmapCommand = new DelegateCommand(() => OnLoadBitmap(DoEmbed));
        }

        public void OnLoadBitmap(bool doEmbed)
        {
            DoEmbed = doEmbed;
            // The file dialog is filtered to PNG, BMP, JPEG and TIFF files. The first chosen name
            // becomes BitmapPath, and a dialog that returns no names leaves the previous path.
            var fileNames = _dialogService.ShowOpenFileDialog(GUIResources.Load, null, ".png", "", "Bitmap | *.png;*.bmp;*.jpg;*.jpeg;*.tif;*.tiff");
            if (fileNames.Any()) BitmapPath = fileNames.First();
        }
    }

    /// <summary>One job element plug-in in the directory.</summary>
    public class MetadataViewModel : BindableBase
    {
        public Metadata Metadata { get; set; }
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// Gives the plug-in's short label wherever the item is shown through ToString; null
        /// metadata gives null.
        /// </summary>
        public override string ToString() => Metadata?.ShortLabel;
    }

    /// <summary>
    /// The job element plug-ins by category, and the templates the directory service holds.
    /// </summary>
    public class JobElementDirectoryViewModel : BindableBase, IDragSource
    {
        private bool _isHorizontal;

        public ObrotorDialogService DialogService { get; }
        public bool IsHorizontal { get => _isHorizontal; set => SetProperty(ref _isHorizontal, value); }
        public ObservableCollection<Tuple<Type, IList<MetadataViewModel>>> Categories { get; } = new ObservableCollection<Tuple<Type, IList<MetadataViewModel>>>();

        public JobElementDirectoryViewModel(ObrotorDialogService dialogService, IDictionary<Type, IDictionary<Type, Metadata>> pluginMap, JobElementDirectoryService jobElementDirectoryService)
        {
            DialogService = dialogService;
            // Only plug-in map entries for BaseJobElement or a derived type become categories,
            // ordered by type name. Each category wraps its plug-ins in view models sorted by
            // ShortLabel.
            foreach (var category in pluginMap.Where(x => typeof(BaseJobElement).IsAssignableFrom(x.Key)).OrderBy(x => x.Key.Name))
                Categories.Add(Tuple.Create(category.Key, (IList<MetadataViewModel>)category.Value.Values
                    .Select(x => new MetadataViewModel { Metadata = x }).OrderBy(x => x.Metadata.ShortLabel).ToList()));
            // The service's callback only raises a change notification for Categories so bindings
            // re-read it; the collection is not rebuilt here.
            jobElementDirectoryService.Callback = () => RaisePropertyChanged(nameof(Categories));
        }

        /// <summary>A plug-in is dragged as its metadata, which the job tree's drop creates the job element from.</summary>
        public bool CanStartDrag(IDragInfo dragInfo) => dragInfo.SourceItem is MetadataViewModel;

        public void StartDrag(IDragInfo dragInfo)
        {
            dragInfo.Data = ((MetadataViewModel)dragInfo.SourceItem).Metadata;
            // Both Copy and Move are offered, and the drop target decides which one applies.
            dragInfo.Effects = DragDropEffects.Copy | DragDropEffects.Move;
        }

        /// <summary>
        /// The remaining IDragSource members do nothing. TryCatchOccurredException returns false,
        /// reporting that this source did not handle the exception.
        /// </summary>
        public void Dropped(IDropInfo dropInfo) { }
        public void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo) { }
        public void DragCancelled() { }
        public bool TryCatchOccurredException(Exception exception) => false;
    }
}
