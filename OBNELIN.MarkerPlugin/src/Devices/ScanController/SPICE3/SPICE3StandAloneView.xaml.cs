/*
 * A WPF view that is also its own binding source, used to edit a scan controller's stand-alone
 * configuration: an ordered list of job files, each with a list ID and bit mask, an input port,
 * and the settings for what happens on error. LoadConfiguration fills the properties and job rows
 * from a StandAloneConfiguration and a path-to-download-time dictionary. GetConfiguration builds a
 * new configuration from the current state. Job rows are wired to the view's handlers when added
 * and unwired when removed, and changes to the listed properties set IsDirty. Downloads go through
 * a delegate and card clearing goes through the controller, both on background tasks. The
 * timestamp dictionary is read by most job operations, so LoadConfiguration has to run first.
 */
#region Using directives

using Prism.Commands;
using Prism.Mvvm;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using static OBNELIN.Marker.Device.StandAloneConfiguration;
using OBNELIN.MarkerPlugin.JobElements;
using static OBNELIN.MarkerPlugin.JobElements.WritePortAutomationSettingView;
using OBNELIN.MarkerPlugin.Properties;
using OBNELIN.Shared.GUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

#endregion

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Interaction logic for SPICE3StandAloneView.xaml
    /// </summary>
    public partial class SPICE3StandAloneView : BaseBindableView, IStandAloneView, IDisposable
    {
        /// <summary>
        /// Written as the first line on export; on import, any line exactly equal to it is skipped.
        /// The field order must match the Split indices in OnImport: path, ListID, use flag, bit
        /// mask. The two timestamp columns are exported but ignored on import.
        /// </summary>
        private readonly string _csvHeader = "Path;ListID;UseBitMask;BitMask;Downloaded;Modified";
        /// <summary>
        /// SetDirty matches these names against PropertyChanged as plain strings, so renaming a
        /// property means updating this set. Properties not listed, such as Interval,
        /// DataGridMaxHeight or ExecutionInProgress, change without marking the configuration
        /// dirty.
        /// </summary>
        private readonly HashSet<string> _monitoredProperties = new HashSet<string>()
        {
            "Jobs", "SelectedPort", "ErrorUseWrite0", "UseBinning", "DataSize", "StartingBitOffset", "PortSize",
            "DataSizeErrorWrite0", "StartingBitOffsetErrorWrite0", "PortSizeErrorWrite0", "ErrorDelay",
            "ErrorUseDelay", "ErrorRestart", "EnablePulse", "PulseWidth", "SetupTime", "EnableSetupTime", "RunSequential",
            "WaitStart", "UseProcessTransformationQueue", "ErrorUseWrite0", "ErrorWrite0Value", "ConfigName", "EnableStandAlone",
            "ArmMode", "ErrorDisarm", "ErrorWritePort0"
        };
        /// <summary>
        /// Only these job properties set IsDirty in OnJobChanged. Downloaded, Modified, TimeBrush
        /// and FileTooltip can therefore be refreshed without marking the configuration changed.
        /// </summary>
        private readonly HashSet<string> _monitoredJobProperties = new HashSet<string>()
        {
            "BitMask", "UseBitMask", "ListID"
        };

        public ICommand AddJobCommand { get; }

        public ICommand ClearJobsCommand { get; }

        public ICommand DeleteJobCommand { get; }

        public ICommand MoveJobUpCommand { get; }

        public ICommand MoveJobDownCommand { get; }

        public ICommand UseBinningCommand { get; }

        public ICommand DownloadJobCommand { get; }

        public ICommand DownloadJobsCommand { get; }

        public ICommand DeleteCardJobsCommand { get; }

        public ICommand ExportCommand { get; }

        public ICommand ImportCommand { get; }


        private SPICE3Device _selectedController;
        /// <summary>
        /// Rebuilds InPorts and OutPorts from the new controller's IOController, split by
        /// direction. If the controller or its IOController is null, both lists keep their previous
        /// contents.
        /// </summary>
        public SPICE3Device SelectedController
        {
            get
            {
                return _selectedController;
            }
            set
            {
                SetProperty(ref _selectedController, value);
                if (value != null && value.IOController != null)
                {
                    // The controller's first port of any direction becomes the initial choice for
                    // both selections. LoadConfiguration and RefreshIOPorts later replace these
                    // with ports from InPorts or OutPorts.
                    SelectedPort = ErrorWritePort0 = value.IOController.Ports.FirstOrDefault();
                    InPorts.Clear();
                    foreach (var port in value.IOController.Ports.Where(x => x.Direction == PortDirection.Input))
                        InPorts.Add(port);
                    OutPorts.Clear();
                    foreach (var port in value.IOController.Ports.Where(x => x.Direction == PortDirection.Output))
                        OutPorts.Add(port);
                }
            }
        }

        private PortDefinition _selectedPort;
        /// <summary>
        /// DataSize, StartingBitOffset and PortSize are computed from this port and have no
        /// setters, so their change notifications must be raised here for bindings to refresh.
        /// </summary>
        public PortDefinition SelectedPort
        {
            get
            {
                return _selectedPort;
            }
            set
            {
                SetProperty(ref _selectedPort, value);
                RaisePropertyChanged(nameof(DataSize));
                RaisePropertyChanged(nameof(StartingBitOffset));
                RaisePropertyChanged(nameof(PortSize));
            }
        }

        private PortDefinition _errorWritePort0;
        public PortDefinition ErrorWritePort0
        {
            get
            {
                return _errorWritePort0;
            }
            set
            {
                // Same pattern as SelectedPort: the three ErrorWrite0 values derive from this port
                // and are re-announced on every change.
                SetProperty(ref _errorWritePort0, value);
                RaisePropertyChanged(nameof(DataSizeErrorWrite0));
                RaisePropertyChanged(nameof(StartingBitOffsetErrorWrite0));
                RaisePropertyChanged(nameof(PortSizeErrorWrite0));
            }
        }

        private bool? _useBinning = false;
        /// <summary>
        /// Tri-state summary of the jobs' UseBitMask flags, set by OnUseBitMaskChanged: true when
        /// all jobs use it, false when none do, and null when the flags are mixed.
        /// </summary>
        public bool? UseBinning
        {
            get
            {
                return _useBinning;
            }
            set
            {
                SetProperty(ref _useBinning, value);
            }
        }

        /// <summary>
        /// When no port is selected, these fall back to a size of 1 and an offset of 0, which are
        /// the same defaults UpdateTimeDiagram uses.
        /// </summary>
        public int DataSize => (SelectedPort != null) ? SelectedPort.DataSize : 1;
        public int StartingBitOffset => (SelectedPort != null) ? SelectedPort.StartingBitOffset : 0;
        public int PortSize => (SelectedPort != null) ? SelectedPort.PortSize : 1;
        public int DataSizeErrorWrite0 => (ErrorWritePort0 != null) ? ErrorWritePort0.DataSize : 1;
        public int StartingBitOffsetErrorWrite0 => (ErrorWritePort0 != null) ? ErrorWritePort0.StartingBitOffset : 0;
        public int PortSizeErrorWrite0 => (ErrorWritePort0 != null) ? ErrorWritePort0.PortSize : 1;

        private bool _runSequential = true;
        public bool RunSequential
        {
            get
            {
                return _runSequential;
            }
            set
            {
                SetProperty(ref _runSequential, value);
                // Switching sequential mode off forces every job to use its bit mask: UseBinning
                // becomes true and OnUseBinning(false) pushes that value to each job. Switching it
                // back on leaves the job flags as they are.
                if (!_runSequential)
                {
                    UseBinning = true;
                    OnUseBinning(false);
                }                
            }
        }
        private bool _waitStart = false;
        public bool WaitStart
        {
            get
            {
                return _waitStart;
            }
            set
            {
                SetProperty(ref _waitStart, value);
            }
        }

        private bool _useProcessTransformationQueue;
        public bool UseProcessTransformationQueue
        {
            get
            {
                return _useProcessTransformationQueue;
            }
            set
            {
                SetProperty(ref _useProcessTransformationQueue, value);
                // Any change here invalidates all download records. Each job is treated as if its
                // ListID had changed, which clears Downloaded and removes the job's path from
                // _timeStamps. LoadConfiguration writes the field directly to avoid this.
                ClearTimeStamps();
            }
        }

        private bool _errorUseWrite0 = false;
        public bool ErrorUseWrite0
        {
            get
            {
                return _errorUseWrite0;
            }
            set
            {
                SetProperty(ref _errorUseWrite0, value);
                // The pulse width and setup time inputs are enabled only while writing on error is
                // on and their own flag is set. The same two expressions are recomputed in the
                // EnablePulse and EnableSetupTime setters.
                PulseWidthEnabled = _enablePulse && _errorUseWrite0;
                SetupTimeEnabled = _enableSetupTime && _errorUseWrite0;
                UpdateTimeDiagram();
            }
        }
        private bool _enablePulse = false;
        public bool EnablePulse
        {
            get
            {
                return _enablePulse;
            }
            set
            {
                SetProperty(ref _enablePulse, value);
                PulseWidthEnabled = _enablePulse && _errorUseWrite0;
            }
        }
        private double _pulseWidth;
        public double PulseWidth
        {
            get { return _pulseWidth; }
            // The diagram depends on pulse width, setup time, the written value and the error
            // port, so each of these setters recomputes it.
            set { SetProperty(ref _pulseWidth, value); UpdateTimeDiagram(); }
        }
        private bool _enableSetupTime = false;
        public bool EnableSetupTime
        {
            get
            {
                return _enableSetupTime;
            }
            set
            {
                SetProperty(ref _enableSetupTime, value);
                SetupTimeEnabled = _enableSetupTime && _errorUseWrite0;
            }
        }
        private double _setupTime;
        public double SetupTime
        {
            get { return _setupTime; }
            set { SetProperty(ref _setupTime, value); UpdateTimeDiagram(); }
        }
        private uint _errorWrite0Value;
        public uint ErrorWrite0Value
        {
            get
            {
                return _errorWrite0Value;
            }
            set
            {
                SetProperty(ref _errorWrite0Value, value);
                UpdateTimeDiagram();
            }
        }

        private double _dataGridMaxHeight;
        /// <summary>
        /// Set by Expander_SizeChanged to cap the job grid's height.
        /// </summary>
        public double DataGridMaxHeight { get => _dataGridMaxHeight; set => SetProperty(ref _dataGridMaxHeight, value); }

        /// <summary>
        /// Used as the starting folder of the add-job file dialog.
        /// </summary>
        public string LastUsedJobPath { get; set; }

        private string _configName;
        public string ConfigName
        {
            get { return _configName; }
            set { SetProperty(ref _configName, value); }
        }

        private bool _enableStandAlone;
        public bool EnableStandAlone
        {
            get { return _enableStandAlone; }
            set { SetProperty(ref _enableStandAlone, value); }
        }

        public ObservableCollection<StandAloneJobViewModel> Jobs { get; } = new ObservableCollection<StandAloneJobViewModel>();

        public IConfigurationManager ConfigurationManager { get; set; }
        /// <summary>
        /// Called once per job with that job's list ID and file path. A null delegate, or a null
        /// task returned from it, means that job is not waited on.
        /// </summary>
        public Func<(int listID, string path), Task> DownloadJobDelegate { get; set; }

        private bool _executionInProgress = false;
        public bool ExecutionInProgress { get => _executionInProgress; set => SetProperty(ref _executionInProgress, value); }

        public Action<string, string> ShowMessageDelegate { get; set; }

        #region Read timestamps from config

        /// <summary>
        /// Maps a job file path to its last download time. The dictionary comes from
        /// LoadConfiguration and is held by reference, so removals made here also change the
        /// caller's dictionary. Jobs that share a path share one entry.
        /// </summary>
        private IDictionary<string, DateTime> _timeStamps;   // local job timestamps
        private bool _isDirty;
        public bool IsDirty { get => _isDirty; set => SetProperty(ref _isDirty, value); }

        #endregion

        #region IO Properties

        public ObservableCollection<PortDefinition> InPorts { get; set; } = new ObservableCollection<PortDefinition>();
        public ObservableCollection<PortDefinition> OutPorts { get; set; } = new ObservableCollection<PortDefinition>();

        #endregion

        #region Standalone Configuration

        /// <summary>
        /// Copied from the loaded configuration and written back in GetConfiguration, so the
        /// configuration keeps its identity through an edit.
        /// </summary>
        private Guid _id;

        private bool _pulseWidthEnabled;
        public bool PulseWidthEnabled { get => _pulseWidthEnabled; set => SetProperty(ref _pulseWidthEnabled, value); }

        private bool _setupTimeEnabled;
        public bool SetupTimeEnabled { get => _setupTimeEnabled; set => SetProperty(ref _setupTimeEnabled, value); }

        private LaserArmMode _armMode;
        public LaserArmMode ArmMode
        {
            get
            {
                return _armMode;
            }
            set
            {
                SetProperty(ref _armMode, value);
            }
        }

        private bool _errorDisarm;
        public bool ErrorDisarm
        {
            get
            {
                return _errorDisarm;
            }
            set
            {
                SetProperty(ref _errorDisarm, value);
            }
        }
        private double _errorDelay = 0;
        public double ErrorDelay
        {
            get { return _errorDelay; }
            set { SetProperty(ref _errorDelay, value); }
        }
        private bool _errorUseDelay = false;
        public bool ErrorUseDelay
        {
            get { return _errorUseDelay; }
            set { SetProperty(ref _errorUseDelay, value); }
        }
        private bool _errorRestart = false;
        public bool ErrorRestart
        {
            get { return _errorRestart; }
            set { SetProperty(ref _errorRestart, value); }
        }

        #endregion

        public SPICE3StandAloneView()
        {
            // The commands are get-only and raise no change notification. They are therefore
            // created before DataContext is set and before InitializeComponent creates the
            // bindings that read them.
            AddJobCommand = new DelegateCommand(OnAddJob);
            ClearJobsCommand = new DelegateCommand(() => ClearJobs(true));

            DeleteJobCommand = new DelegateCommand<StandAloneJobViewModel>(OnDeleteJob);
            MoveJobUpCommand = new DelegateCommand<StandAloneJobViewModel>(OnMoveJobUp);
            MoveJobDownCommand = new DelegateCommand<StandAloneJobViewModel>(OnMoveJobDown);
            UseBinningCommand = new DelegateCommand(() => OnUseBinning(true));
            DownloadJobCommand = new DelegateCommand<StandAloneJobViewModel>(DownloadJobs);
            DownloadJobsCommand = new DelegateCommand(() => DownloadJobs(null));
            DeleteCardJobsCommand = new DelegateCommand(DeleteCardJobs);
            ExportCommand = new DelegateCommand(OnExport);
            ImportCommand = new DelegateCommand(OnImport);
            DataContext = this;
            InitializeComponent();

            // Both subscriptions, and the size handler below, are removed in Dispose.
            PropertyChanged += SetDirty;
            Jobs.CollectionChanged += OnJobsChanged;

            bitArraySelecotor.SizeChanged += OnBitArraySelecotorSizeChanged;
        }

        private void OnBitArraySelecotorSizeChanged(object sender, SizeChangedEventArgs e) => UpdateTimeDiagram();

        /// <summary>
        /// Passes the setup and pulse flags and times, the error value, and the error port's data
        /// size and bit offset (1 and 0 when no port is selected) to the TimeDiagram element. The
        /// value it returns is stored in Interval.
        /// </summary>
        private void UpdateTimeDiagram()
        {
            Interval = TimeDiagram.UpdateTimeDiagram(_enableSetupTime, _setupTime, _enablePulse, _pulseWidth, ErrorWritePort0?.DataSize ?? 1, ErrorWrite0Value, ErrorWritePort0?.StartingBitOffset ?? 0);
        }

        private double _interval;
        public double Interval { get => _interval; set => SetProperty(ref _interval, value); }

        private int _modeSelection;
        /// <summary>
        /// Integer index cast to Mode. Setting it rewrites EnablePulse and EnableSetupTime, then
        /// redraws the diagram.
        /// </summary>
        public int ModeSelection
        {
            get => _modeSelection;
            set
            {
                SetProperty(ref _modeSelection, value);
                ConvertModeSelectionToFlags();
                UpdateTimeDiagram();
            }
        }

        private void ConvertModeSelectionToFlags()
        {
            // WriteValue clears both flags, CreateEdge sets only the setup time flag, and
            // CreatePulse sets both. Any other value leaves the flags unchanged.
            switch ((Mode)ModeSelection)
            {
                case Mode.WriteValue:
                    EnablePulse = EnableSetupTime = false;
                    break;
                case Mode.CreateEdge:
                    EnableSetupTime = true;
                    EnablePulse = false;
                    break;
                case Mode.CreatePulse:
                    EnablePulse = EnableSetupTime = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Inverse of ConvertModeSelectionToFlags. Neither flag gives WriteValue, setup time alone
        /// gives CreateEdge, and any state with pulse set gives CreatePulse. Pulse without setup
        /// time therefore maps to CreatePulse, and applying that mode sets both flags.
        /// </summary>
        public int ConvertFlagsToModeSelection()
        {
            var mode = Mode.WriteValue;
            if (!_enableSetupTime && !_enablePulse)
                mode = Mode.WriteValue;
            else if (_enableSetupTime && !_enablePulse)
                mode = Mode.CreateEdge;
            else
                mode = Mode.CreatePulse;
            return (int)mode;
        }

        private void SetDirty(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_monitoredProperties.Contains(e.PropertyName))
                IsDirty = true;
        }

        private void OnJobChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => OnJobChanged(e.PropertyName, sender as StandAloneJobViewModel);
        /// <summary>
        /// Changing a job's ListID also clears its Downloaded time and its path's entry in
        /// _timeStamps, so the row shows as not downloaded until it is downloaded again. This
        /// requires _timeStamps to be set, which LoadConfiguration does.
        /// </summary>
        private void OnJobChanged(string propertyName, StandAloneJobViewModel job)
        {
            if (_monitoredJobProperties.Contains(propertyName))
                IsDirty = true;
            if (propertyName == nameof(StandAloneJobViewModel.ListID))
            {
                job.Downloaded = null;
                if (_timeStamps.ContainsKey(job.FilePath))
                    _timeStamps.Remove(job.FilePath);
            }
        }
        private void ClearTimeStamps()
        {
            foreach (var job in Jobs)
                OnJobChanged(nameof(StandAloneJobViewModel.ListID), job);
        }

        /// <summary>
        /// Jobs are appended to the current list unless clearJobs is true. InPorts and OutPorts
        /// must already be filled by SelectedController, because a stored port missing from them
        /// falls back to the first port of that direction. The order of the steps matters: IsDirty
        /// is reset only after every setter has run, because each setter marks it dirty.
        /// </summary>
        public void LoadConfiguration(StandAloneConfiguration config, IDictionary<string, DateTime> timeStamps, bool clearJobs)
        {
            _timeStamps = timeStamps;
            _id = config.ID;
            if (clearJobs)
                ClearJobs(false);
            foreach (var job in config.JobLists)
            {
                var vm = new StandAloneJobViewModel()
                {
                    BitMask = job.PortValue,
                    FilePath = job.Path,
                    ListID = job.ListID,
                    UseBitMask = job.UseBinning
                };
                // Jobs whose path has no recorded download time keep Downloaded as null.
                if (timeStamps.ContainsKey(job.Path))
                    vm.Downloaded = timeStamps[job.Path];
                vm.UseBitMaskChanged += OnUseBitMaskChanged;
                vm.PropertyChanged += OnJobChanged;
                Jobs.Add(vm);
            }

            var firstInputPort = InPorts.FirstOrDefault();
            var firstOutputPort = OutPorts.FirstOrDefault();

            SelectedPort = InPorts.Contains(config.Port) ? config.Port : firstInputPort;
            // If this is false, the RunSequential setter overrides each loaded job's UseBitMask
            // with true.
            RunSequential = config.RunSequential;
            WaitStart = config.WaitStart;
            // Set through the field so that ClearTimeStamps does not wipe the download times that
            // were just loaded. The change is then announced by hand.
            _useProcessTransformationQueue = config.UseProcessTransformationQueue;
            RaisePropertyChanged(nameof(UseProcessTransformationQueue));
            ArmMode = config.ArmLaser;

            ErrorRestart = config.Error.RestartOnError;
            ErrorWritePort0 = OutPorts.Contains(config.Error.WritePort) ? config.Error.WritePort : firstOutputPort;
            ErrorWrite0Value = config.Error.WritePortValue;
            ErrorUseWrite0 = config.Error.DoWritePort;
            ErrorDisarm = config.Error.DisarmLaser;
            EnablePulse = config.Error.EnablePulse;
            PulseWidth = config.Error.PulseWidth;
            EnableSetupTime = config.Error.EnableSetupTime;
            SetupTime = config.Error.SetupTime;
            ErrorDelay = config.Error.DelayOnError;
            // A delay of 0 is stored as "delay off". GetConfiguration writes 0 when the delay is
            // off, so both directions agree. For example, a delay of 5 loads as on with the value
            // 5.
            ErrorUseDelay = ErrorDelay != 0;

            ConfigName = config.Name;
            EnableStandAlone = config.Enable;
            // Derived from the loaded flags. Its setter reapplies them through
            // ConvertModeSelectionToFlags.
            ModeSelection = ConvertFlagsToModeSelection();
            IsDirty = false;

            // In sequential mode, UseBinning is recomputed from the loaded job flags; the argument
            // is ignored.
            if (RunSequential)
                OnUseBitMaskChanged(false);
        }
        /// <summary>
        /// Copies the dictionary's times into Downloaded for jobs that have an entry. Jobs without
        /// an entry keep their current value.
        /// </summary>
        public void UpdateTimeStamps()
        {
            foreach (var viewModel in Jobs)
            {
                if (_timeStamps.ContainsKey(viewModel.FilePath))
                    viewModel.Downloaded = _timeStamps[viewModel.FilePath];
            }
        }

        /// <summary>
        /// A null argument means every job. All delegate calls start first, then the waiting runs
        /// on a thread-pool thread so the UI stays responsive while the wait cursor shows.
        /// </summary>
        private async void DownloadJobs(StandAloneJobViewModel standAloneJobViewModel)
        {
            var tasks = new List<Task>();
            var vms = new List<StandAloneJobViewModel>();
            if (standAloneJobViewModel != null) vms.Add(standAloneJobViewModel); else vms.AddRange(Jobs);
            foreach (var job in vms)
                tasks.Add(DownloadJobDelegate?.Invoke((job.ListID, job.FilePath)));
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Failures arrive as nested aggregate exceptions. GetBaseException unwraps them to
                // the innermost exception for the message, and the cursor is always restored.
                await Task.Factory.StartNew(() => Task.WaitAll(tasks.Where(t => t != null).ToArray()));
            }
            catch (Exception ex)
            {
                ShowMessageDelegate?.Invoke("Download failed", ex.GetBaseException().Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Clears the controller's lists on a background task. A continuation then updates the rows
        /// and clears this card's stored times in the shared user configuration. The job list
        /// itself is not marked through its events here, so IsDirty is set up front.
        /// </summary>
        private async void DeleteCardJobs()
        {
            IsDirty = true;
            var task = Task.Factory.StartNew(() =>
            {
                SelectedController.ClearLists();
            }).ContinueWith(x =>
            {
                // Rethrowing here makes a failed ClearLists fault the continuation, and that fault
                // reaches the catch below.
                if (x.Exception != null) throw x.Exception;
                // The loop runs backwards so that RemoveAt leaves the indices still to be visited
                // unchanged. Rows whose file no longer exists (Modified is null) are removed
                // through the Dispatcher, because this runs off the UI thread. All other rows only
                // lose their Downloaded time.
                for (var i = Jobs.Count - 1; i >= 0; i--)
                {
                    var job = Jobs[i];
                    job.Downloaded = null;
                    if (job.Modified == null)
                    {
                        var localIndex = i;
                        Dispatcher.Invoke(() => Jobs.RemoveAt(localIndex));
                        job.UseBitMaskChanged -= OnUseBitMaskChanged;
                        job.PropertyChanged -= OnJobChanged;
                    }
                }
                var shared = ConfigurationManager.LoadConfiguration<SharedConfiguration>("Shared", ConfigurationLevel.User) ?? new SharedConfiguration();
                // Keyed by the controller's ShortLabel. If no entry exists, a new settings object
                // is cleared, and since it is never added to shared, the save leaves the stored
                // times unchanged. The view's own _timeStamps dictionary is not touched here.
                var cardConfig = shared.StandAloneConfigurations.ContainsKey(SelectedController.PluginMetadata.ShortLabel) ? shared.StandAloneConfigurations[SelectedController.PluginMetadata.ShortLabel] : new StandAloneCardSettings();
                cardConfig.TimeStamps.Clear();
                ConfigurationManager.SaveConfiguration(shared, "Shared", ConfigurationLevel.User);
            });
            try
            {
                await Task.Factory.StartNew(() => task.Wait());
            }
            catch (Exception ex)
            {
                ShowMessageDelegate?.Invoke("Deleting card jobs failed", ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// With toggle, null and false become true and true becomes false, because !null is null
        /// and ?? turns that into true. The value is then copied to every job, and null counts as
        /// false. The suspend flag stops each job's UseBitMaskChanged from recomputing UseBinning
        /// partway through the loop.
        /// </summary>
        private void OnUseBinning(bool toggle)
        {
            _suspendUseBinningUpdate = true;
            if (toggle)
                UseBinning = !UseBinning ?? true;
            foreach (var job in Jobs)
                job.UseBitMask = UseBinning.GetValueOrDefault();
            _suspendUseBinningUpdate = false;
        }

        /// <summary>
        /// Any add, remove, move or clear of the job list marks the configuration dirty.
        /// </summary>
        private void OnJobsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => IsDirty = true;

        private void OnMoveJobUp(StandAloneJobViewModel job)
        {
            var currentIndex = Jobs.IndexOf(job);
            // The first job cannot move up, and the last job cannot move down below.
            if (currentIndex == 0)
                return;
            Jobs.Move(currentIndex, currentIndex - 1);
        }

        private void OnMoveJobDown(StandAloneJobViewModel job)
        {
            var currentIndex = Jobs.IndexOf(job);
            if (currentIndex == Jobs.Count - 1)
                return;
            Jobs.Move(currentIndex, currentIndex + 1);
        }


        private void OnAddJob()
        {

            var fileDialog = new ObrotorOpenFileDialog
            {
                Dialog =
                {
                    Title = "Select job file",
                    InitialDirectory = this.LastUsedJobPath,
                    Multiselect = true
                },
                Filter = "OBROTOR|*.rg|weldMARK3|*.wmj3"
            };

            if (fileDialog.ShowDialog())
            {
                // New jobs use their bit mask unless UseBinning is exactly false, so a mixed
                // (null) state gives true.
                var useBinning = !UseBinning.HasValue || UseBinning.Value;
                foreach (var fileName in fileDialog.Dialog.FileNames)
                {
                    // Each file gets the lowest free ID from 100 upward, counting jobs added
                    // earlier in this loop. For example, with IDs 100, 101 and 103 in use, the
                    // next file gets 102 and the one after gets 104.
                    var nextId = 100;
                    while (this.Jobs.Any(x => x.ListID == nextId)) nextId++;
                    var job = new StandAloneJobViewModel()
                    {
                        FilePath = fileName,
                        UseBitMask = useBinning,
                        ListID = nextId
                    };
                    // Handlers are attached after the initial values are set, so creating the job
                    // does not trigger OnJobChanged or OnUseBitMaskChanged.
                    job.UseBitMaskChanged += OnUseBitMaskChanged;
                    job.PropertyChanged += OnJobChanged;
                    Jobs.Add(job);
                }
            }
        }

        /// <summary>
        /// Unwires the row and drops its path's download time. Because entries are keyed by path,
        /// another row with the same file also loses its time in the dictionary.
        /// </summary>
        private void OnDeleteJob(StandAloneJobViewModel job)
        {
            Jobs.Remove(job);
            job.UseBitMaskChanged -= OnUseBitMaskChanged;
            job.PropertyChanged -= OnJobChanged;
            if (_timeStamps.ContainsKey(job.FilePath))
                _timeStamps.Remove(job.FilePath);
        }

        private bool _suspendUseBinningUpdate = false;
        /// <summary>
        /// The argument is ignored; the state is recomputed from all jobs. For example, flags true,
        /// true and false give null, all true gives true, and an empty list gives false.
        /// </summary>
        private void OnUseBitMaskChanged(bool enabled)
        {
            if (_suspendUseBinningUpdate) return;
            var anyEnabled = false;
            var anyDisabled = false;
            foreach (var job in Jobs)
            {
                if (job.UseBitMask)
                    anyEnabled = true;
                else
                    anyDisabled = true;
            }
            UseBinning = (anyEnabled & anyDisabled) ? default(bool?) : anyEnabled;
        }

        public StandAloneConfiguration GetConfiguration()
        {
            // Builds a new object on every call. A disabled delay is written as 0, and SetupTime
            // is truncated to an integer, so 2.7 becomes 2.
            var config = new StandAloneConfiguration()
            {
                Error =
                {
                    DelayOnError = ErrorUseDelay ? ErrorDelay : 0,
                    RestartOnError = ErrorRestart,
                    DoWritePort = ErrorUseWrite0,
                    WritePortValue = ErrorWrite0Value,
                    WritePort = ErrorWritePort0,
                    EnablePulse = EnablePulse,
                    PulseWidth = PulseWidth,
                    EnableSetupTime = EnableSetupTime,
                    SetupTime = (int)SetupTime,
                    DisarmLaser = ErrorDisarm
                },
                Port = SelectedPort,
                RunSequential = RunSequential,
                WaitStart = WaitStart,
                UseProcessTransformationQueue = UseProcessTransformationQueue,
                ArmLaser = ArmMode,
                Name = ConfigName,
                Enable = EnableStandAlone,
                ID = _id,
            };
            // Job lists are written in the order of the grid rows, so moving rows up or down
            // changes their stored order.
            foreach (var job in Jobs)
            {
                config.JobLists.Add(new StandAloneConfiguration.StandAloneJob()
                {
                    PortValue = job.BitMask,
                    ListID = job.ListID,
                    UseBinning = job.UseBitMask,
                    Path = job.FilePath,
                });
            }
            return config;
        }

        private void OnExport()
        {
            var fileDialog = new ObrotorSaveFileDialog()
            {
                Dialog =
                {
                    Title = "Export standalone jobs as csv",
                    DefaultFileName = "StandAloneJobs",
                    DefaultExtension = ".csv"
                },
                Filter = "csv|*.csv"
            };
            if (!fileDialog.ShowDialog()) return;
            var fileName = fileDialog.FileName;
            var lines = new List<string>(1)
            {
                _csvHeader
            };
            // Each line holds six fields separated by semicolons. The use flag is written as 1 or
            // 0, and each timestamp uses the sortable "s" format, for example 2000-01-31T13:05:00,
            // or is empty when null.
            foreach (var job in Jobs) lines.Add(string.Join(";", job.FilePath, job.ListID, job.UseBitMask ? "1" : "0", job.BitMask, job.Downloaded?.ToString("s"), job.Modified?.ToString("s")));
            File.WriteAllLines(fileName, lines);
        }

        /// <summary>
        /// Replaces the current jobs with the file's rows but keeps the download times, then drops
        /// times for paths no longer used by any job. Bad lines do not stop the import: they are
        /// collected and shown in one message.
        /// </summary>
        private void OnImport()
        {
            var fileDialog = new ObrotorOpenFileDialog()
            {
                Dialog =
                {
                    Title = "Import standalone jobs from csv",
                    DefaultExtension = ".csv"
                },
                Filter = "csv|*.csv"
            };
            if (!fileDialog.ShowDialog()) return;
            var fileName = fileDialog.FileName;
            var lines = File.ReadAllLines(fileName);
            // ClearJobs(false) keeps _timeStamps so that imported rows with known paths get their
            // Downloaded time back.
            ClearJobs(false);
            var errorBuilder = new StringBuilder("Unable to import the following lines:\n");
            var hasErrors = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line == _csvHeader) continue;
                try
                {
                    // Too few fields or non-numeric ID or mask values throw and are reported as
                    // parse errors. Any use flag other than "0" counts as true. The timestamp
                    // columns are ignored; Modified is read again from the file system.
                    var values = line.Split(';');
                    var job = new StandAloneJobViewModel
                    {
                        FilePath = values[0],
                        ListID = int.Parse(values[1]),
                        UseBitMask = values[2] != "0",
                        BitMask = uint.Parse(values[3]),
                    };
                    if (_timeStamps.ContainsKey(job.FilePath))
                        job.Downloaded = _timeStamps[job.FilePath];
                    // When IDs collide, the first row wins and later duplicates are reported and
                    // skipped. Line numbers in the message start at 1.
                    if (Jobs.Any(x => x.ListID == job.ListID))
                    {
                        errorBuilder.AppendLine($"Line {i + 1}, Duplicate ID {job.ListID}: {line}");
                        hasErrors = true;
                        continue;
                    }
                    // Handlers are attached after construction, so importing does not recompute
                    // UseBinning.
                    job.UseBitMaskChanged += OnUseBitMaskChanged;
                    job.PropertyChanged += OnJobChanged;
                    Jobs.Add(job);
                }
                catch
                {
                    errorBuilder.AppendLine($"Line {i + 1}, Error parsing: {line}");
                    hasErrors = true;
                }
            }
            if (hasErrors) ShowMessageDelegate?.Invoke("Error parsing the file", errorBuilder.ToString());
            var existingFiles = _timeStamps.Keys.ToHashSet();
            foreach (var path in existingFiles)
            {
                if (Jobs.All(x => x.FilePath != path)) _timeStamps.Remove(path);
            }
        }

        /// <summary>
        /// Unwires every row before clearing. The download times are cleared only when requested,
        /// which happens through ClearJobsCommand.
        /// </summary>
        private void ClearJobs(bool clearTimeStamps)
        {
            foreach (var job in Jobs)
            {
                job.UseBitMaskChanged -= OnUseBitMaskChanged;
                job.PropertyChanged -= OnJobChanged;
            }
            Jobs.Clear();
            if (clearTimeStamps) _timeStamps.Clear();
        }

        private void Expander_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Caps the grid height at the virtual screen height minus the heights of the rows
            // above and below it and a fixed 260. For example, 1080 − 200 − 150 − 260 gives 470.
            DataGridMaxHeight = SystemParameters.VirtualScreenHeight - row0.ActualHeight - row2.ActualHeight - 260;
        }

        public Action AddPortDelegate { get; set; }
        private void OnAddPort(object sender, RoutedEventArgs e)
        {
            AddPortDelegate?.Invoke();
        }

        /// <summary>
        /// Rebuilds both lists from the current controller. The previous selections are restored
        /// only if the same port is still present; otherwise the properties keep whatever value
        /// they have. With no controller, both lists end up empty.
        /// </summary>
        public void RefreshIOPorts()
        {
            var selectedPort = SelectedPort;
            var errorWritePort0 = ErrorWritePort0;
            InPorts.Clear();
            OutPorts.Clear();
            if (_selectedController is null) return;
            foreach (var port in _selectedController.IOController.Ports.Where(x =>
                x.Direction == PortDirection.Input)) InPorts.Add(port);
            if (InPorts.Contains(selectedPort)) SelectedPort = selectedPort;
            foreach (var port in _selectedController.IOController.Ports.Where(x =>
                x.Direction == PortDirection.Output)) OutPorts.Add(port);

            if (OutPorts.Contains(errorWritePort0)) ErrorWritePort0 = errorWritePort0;
        }

        public BaseScanController GetScanController() => SelectedController;

        /// <summary>
        /// One row of the job grid. Name and Modified are derived when FilePath is assigned, and
        /// Downloaded together with Modified decide the row's colour and tooltip.
        /// </summary>
        public class StandAloneJobViewModel : BindableBase
        {
            private string _path;

            private uint _bitMask;
            private bool _useBitMask;
            private int _listID;
            private DateTime? _downloaded;
            public uint BitMask { get => _bitMask; set => SetProperty(ref _bitMask, value); }

            public bool UseBitMask
            {
                get => _useBitMask;
                set
                {
                    SetProperty(ref _useBitMask, value);
                    // Invoked on every assignment, even when the value does not change, so the
                    // view recomputes UseBinning each time.
                    UseBitMaskChanged?.Invoke(value);
                }
            }
            public Action<bool> UseBitMaskChanged { get; set; }
            public string Name { get; private set; }
            public string FilePath
            {
                get => _path;
                set
                {
                    // The path has no change notification. Modified is read from the file's last
                    // write time only when the path is set, and is null if the file does not
                    // exist.
                    _path = value;
                    Name = System.IO.Path.GetFileNameWithoutExtension(value);
                    Modified = File.Exists(value) ? File.GetLastWriteTime(value) : (DateTime?)null;
                }
            }
            public int ListID { get => _listID; set => SetProperty(ref _listID, value); }
            public bool IsSelected { get; set; }
            private DateTime? _saved;
            private Brush _timeBrush = Brushes.Black;
            private string _fileTooltip;

            public DateTime? Downloaded
            {
                get => _downloaded;
                set
                {
                    SetProperty(ref _downloaded, value);
                    UpdateBrush();
                }
            }

            public DateTime? Modified
            {
                get => _saved;
                set
                {
                    SetProperty(ref _saved, value);
                    UpdateBrush();
                }
            }

            public Brush TimeBrush { get => _timeBrush; set => SetProperty(ref _timeBrush, value); }
            public string FileTooltip { get => _fileTooltip; set => SetProperty(ref _fileTooltip, value); }

            /// <summary>
            /// Checks are made in order: not downloaded gives black; file missing gives red;
            /// downloaded after the last write gives dark green; otherwise dark orange. For
            /// example, a job downloaded at 10:00 whose file was saved at 10:05 shows orange.
            /// </summary>
            private void UpdateBrush()
            {
                if (Downloaded == null)
                {
                    TimeBrush = Brushes.Black;
                    FileTooltip = GUIResources.JobnotuploadedyetTooltip;
                }
                else if (Modified == null)
                {
                    TimeBrush = Brushes.Red;
                    FileTooltip = GUIResources.JobmissingTooltip;
                }
                else if (Downloaded > Modified)
                {
                    TimeBrush = Brushes.DarkGreen;
                    FileTooltip = GUIResources.Jobuploadedanduptodate;
                }
                else
                {
                    TimeBrush = Brushes.DarkOrange;
                    FileTooltip = GUIResources.UploadedjobisoutofdateTooltip;
                }
            }
        }

        /// <summary>
        /// Removes the view's own subscriptions. Handlers on job rows stay attached until the rows
        /// are removed.
        /// </summary>
        public void Dispose()
        {
            PropertyChanged -= SetDirty;
            Jobs.CollectionChanged -= OnJobsChanged;

            this.bitArraySelecotor.SizeChanged -= OnBitArraySelecotorSizeChanged;
        }
    }
}
