/*
 * Keeps the marking view's device lists and marking state in step with the active job and its
 * connected hardware. ChangeDevices rebuilds the scan and laser controller view model lists from
 * the jobs' scan controllers and subscribes OnDevicePropertyChanged to each entry.
 * RefreshDeviceViewModels swaps existing entries for the instances the device controller service
 * currently holds. Device property changes funnel into RefreshDevices, which runs UpdateDevices on
 * the GUI dispatcher. Mark validates the job and the devices, resets process variables according
 * to the loaded preferences and then calls Execute, which Upload also uses. Each rebuild
 * unsubscribes old entries before clearing the lists.
 */
using GlmSharp;
using Prism.Dialogs;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D;
using OBNELIN.Marker.Job;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using OBNELIN.Marker.GUI.Common.Permission;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.Device;
using System.Windows.Media;
using OBNELIN.Marker.Device.LaserController;
using System.ComponentModel;
using OBNELIN.Marker.Device.ScanController;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public partial class MarkingViewModel : BindableBase
    {
        /// <summary>
        /// Reset modes, slider bounds and slider scale come from the Local level, and binning comes
        /// from the User level. The preview speed is read from the User level only when loadSpeed
        /// is true; otherwise the current _previewSpeed is kept.
        /// </summary>
        private void OnPreferencesUpdated(bool loadSpeed)
        {
            var config = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.Local);
            var userConfig = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User);
            _resetProcessTransformation = config.ResetProcessTransformation;
            _resetPowerScale = config.ResetPowerScale;
            _resetSpeedScale = config.ResetSpeedScale;
            _previewSliderLinear = config.PreviewSpeedLinear;
            double deviceSpeed = loadSpeed ? userConfig.PreviewSpeed : _previewSpeed;
            // The slider works in log space unless the linear setting is on. For example, bounds
            // of 1 and 1000 become 0 and about 6.91, and the current speed is converted the same
            // way so it sits on the same scale.
            PreviewSliderMin = _previewSliderLinear ? config.PreviewSpeedMin : Math.Log(config.PreviewSpeedMin);
            PreviewSliderMax = _previewSliderLinear ? config.PreviewSpeedMax : Math.Log(config.PreviewSpeedMax);
            PreviewSlider = _previewSliderLinear ? deviceSpeed : Math.Log(deviceSpeed);
            _previewIgnoreBinning = userConfig.PreviewIgnoreBinning;
        }

        private void OnUserPermissionsChanged()
        {
            // Re-evaluated on each permission change, so the marking commands follow the current
            // user's "pmExecuteJobs" right.
            HasUserPermission = _permissionManager.IsCurrentUserAllowed("pmExecuteJobs");
        }

        private async void OnSelectedJobElementsChanged()
        {
            // Re-runs the preview only while it is showing, and then only if it is not previewing
            // everything or the preview index is 4.
            if (PreviewToggled && (!_previewAll || _previewIndex == 4))
            {
                await Preview(true, true, false, null);
            }
        }

        private async void OnOutlineChanged()
        {
            // Any outline change re-runs an active preview, whatever the preview mode.
            if (PreviewToggled)
            {
                await Preview(true, true, false, null);
            }
        }

        /// <summary>
        /// Refreshes scan controllers and laser controllers
        /// </summary>
        private void RefreshDeviceViewModels()
        {
            // Existing entries are matched to the service's current view models by their
            // DeviceController. The lists then hold the service's instances for the same devices.
            DeviceControllerGroupViewModel? scanControllerGroupViewModel = _deviceControllerService.AllDeviceControllerViewModels
                .FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController));

            // A copy is iterated because the set itself is cleared and refilled inside the loop.
            HashSet<ScanControllerViewModel> lastJobScanControllerViewModels = new(_lastActiveScanControllerViewModels);

            _lastActiveScanControllerViewModels.Clear();

            foreach (ScanControllerViewModel scanControllerViewModel in lastJobScanControllerViewModels)
            {
                // Unsubscribing first means that, when the service returns this same instance, it
                // ends up with a single handler after the resubscription below.
                scanControllerViewModel.PropertyChanged -= OnDevicePropertyChanged;
                ScanControllerViewModel? scanControllerVM = scanControllerGroupViewModel?.DeviceControllerViewModels
                    .FirstOrDefault(x => x.DeviceController == scanControllerViewModel.DeviceController) as ScanControllerViewModel;

                // Readiness is refreshed only for controllers the service still knows about.
                if (scanControllerVM != null)
                {
                    scanControllerVM.PropertyChanged += OnDevicePropertyChanged;
                    ((BaseScanController)scanControllerVM.DeviceController).RefreshReadyToMark();
                }

                // The instance looked up from the service is kept when one exists, so the list
                // holds the view model that carries the subscription.
                _lastActiveScanControllerViewModels.Add(scanControllerVM ?? scanControllerViewModel);
            }

            DeviceControllerGroupViewModel? laserControllerGroupViewModel = _deviceControllerService.AllDeviceControllerViewModels
                .FirstOrDefault(x => x.InterfaceType == typeof(BaseLaserController));

            // Snapshots are taken before clearing. The current-job list is rebuilt from those
            // entries of the full list whose device appeared in the old current-job list, keeping
            // the full list's order.
            var lastLaserControllerViewModels = LaserControllerViewModels.ToList();
            var lastLaserControllerViewModelsCurrentJob = _currentJobLaserControllerViewModels.ToList();

            LaserControllerViewModels.Clear();
            _currentJobLaserControllerViewModels.Clear();

            foreach (LaserControllerViewModel laserControllerViewModel in lastLaserControllerViewModels)
            {
                laserControllerViewModel.PropertyChanged -= OnDevicePropertyChanged;

                LaserControllerViewModel? laserControllerVM = laserControllerGroupViewModel?.DeviceControllerViewModels
                    .FirstOrDefault(x => x.DeviceController == laserControllerViewModel.DeviceController) as LaserControllerViewModel;

                // When no service instance is found, the old view model is kept rather than
                // dropped.
                LaserControllerViewModels.Add(laserControllerVM ?? laserControllerViewModel);

                if (laserControllerVM != null)
                {
                    laserControllerVM.PropertyChanged += OnDevicePropertyChanged;
                }

                if (lastLaserControllerViewModelsCurrentJob.Any(x => x.DeviceController == laserControllerViewModel.DeviceController))
                {
                    _currentJobLaserControllerViewModels.Add(laserControllerVM ?? laserControllerViewModel);
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the GUI dispatcher. When ChangeDevices reports no change, only the
        /// marking capabilities are recomputed; otherwise a full device refresh follows.
        /// </summary>
        private void ChangeAndRefreshDevices(bool isJobChanged)
        {
            // Falls back to the calling thread's dispatcher when there is no current WPF
            // application.
            Dispatcher? guiDispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            guiDispatcher.Invoke(() =>
            {
                bool changeDevicesResult = ChangeDevices(isJobChanged);

                if(!changeDevicesResult)
                {
                    UpdateMarkingCapabilities();
                }
                else
                {
                    RefreshDevices();
                }
            });
        }

        /// <summary>
        /// Returns false without touching anything when the scan controllers in scope and in the
        /// active job match the last rebuild and each one's laser has a listed view model;
        /// otherwise it rebuilds both pairs of lists and returns true. With ExecuteAllJobs the
        /// scope is the scan controllers of every job; otherwise it is only those of the active
        /// job.
        /// </summary>
        private bool ChangeDevices(bool isJobChanged)
        {
            // Get the current job scan controllers.
            IList<BaseScanController> currentJobScanControllers =
                _jobDefinitionService.ActiveJobDefinition?.GetScanControllers()
                ?? new List<BaseScanController>();

            // Get the current all scan controllers.
            IList<BaseScanController> currentEnvScanControllers =
                ExecuteAllJobs ?
                _jobDefinitionService.Jobs.SelectMany(x => x.GetScanControllers() ?? new List<BaseScanController>()).ToList() :
                currentJobScanControllers;

            // Both sets are captured before the lists are cleared below, and
            // currentScanControllers is later used to find controllers shared with the new scope.
            var currentScanControllers =
                _lastActiveScanControllerViewModels
                    .Select(x => x.DeviceController)
                    .Cast<BaseScanController>()
                    .ToHashSet();

            var currentJobScanControllersSet =
                _currentJobScanControllerViewModels
                    .Select(x => x.DeviceController)
                    .Cast<BaseScanController>()
                    .ToHashSet();

            // The flag is true when both the full and the current-job scan controller sets equal
            // the new ones, that is, when the sets are unchanged.
            var scanControllerSetChanged = currentScanControllers.SetEquals(currentEnvScanControllers) &&
                                           currentJobScanControllersSet.SetEquals(currentJobScanControllers);

            // Even with unchanged sets, a scan controller whose laser controller has no entry in
            // LaserControllerViewModels still forces a rebuild.
            if (scanControllerSetChanged && currentEnvScanControllers.All(x => LaserControllerViewModels.Any(y => y.DeviceController == x.LaserController)))
            {
                return false;
            }

            // Scan controller changed, so the relationship between scancontroller and lasercontroller will change.
            var scanControllerGroupViewModel = _deviceControllerService.AllDeviceControllerViewModels
                .FirstOrDefault(x => x.InterfaceType == typeof(BaseScanController));

            // Remove previous scan controllers.
            foreach (var scanControllerViewModel in _lastActiveScanControllerViewModels)
            {
                scanControllerViewModel.PropertyChanged -= OnDevicePropertyChanged;
            }

            _lastActiveScanControllerViewModels.Clear();

            _currentJobScanControllerViewModels.Clear();

            // Go with the scancontroller that will be in the new environment.
            foreach (var scanController in currentEnvScanControllers)
            {
                ScanControllerViewModel? scanControllerVM = scanControllerGroupViewModel?.DeviceControllerViewModels
                .FirstOrDefault(x => x.DeviceController == scanController) as ScanControllerViewModel;

                // Sometimes the controller that will be removed from the environment may
                // not have the controller corresponding to itself in the viewmodel.
                // This situation happens momentarily when switching between jobs quickly.
                if (scanControllerVM != null)
                {
                    // Only controllers found in the service get a subscription and a list entry,
                    // and the current-job list stays a subset of the full list.
                    scanControllerVM.PropertyChanged += OnDevicePropertyChanged;
                    _lastActiveScanControllerViewModels.Add(scanControllerVM);

                    if (currentJobScanControllers.Contains(scanController))
                    {
                        _currentJobScanControllerViewModels.Add(scanControllerVM);
                    }
                }
            }

            foreach (var laserControllerViewModel in LaserControllerViewModels)
            {
                laserControllerViewModel.PropertyChanged -= OnDevicePropertyChanged;
            }

            LaserControllerViewModels.Clear();

            _currentJobLaserControllerViewModels.Clear();

            var laserControllerGroupViewModel = _deviceControllerService.AllDeviceControllerViewModels
                .FirstOrDefault(x => x.InterfaceType == typeof(BaseLaserController));

            // Adds one laser entry per scan controller in scope whose laser controller has a view
            // model. Scan controllers with no laser, or with no matching view model, add nothing.
            foreach (var scanController in currentEnvScanControllers)
            {
                if (scanController.LaserController == null)
                {
                    continue;
                }

                LaserControllerViewModel? laserControllerVM = laserControllerGroupViewModel?.DeviceControllerViewModels
                .FirstOrDefault(x => x.DeviceController == scanController.LaserController) as LaserControllerViewModel;

                if (laserControllerVM == null)
                {
                    continue;
                }

                LaserControllerViewModels.Add(laserControllerVM);
                laserControllerVM.PropertyChanged += OnDevicePropertyChanged;

                // A laser belongs to the current job when its scan controller was just added to
                // the current-job list, so scan controllers lacking a view model never contribute
                // here.
                if (_currentJobScanControllerViewModels.Any(x => x.DeviceController == scanController))
                {
                    _currentJobLaserControllerViewModels.Add(laserControllerVM);
                }
            }

            // These are the scan controllers present both before and after the change; they are
            // used to carry the laser armed state over.
            var commonScanControllers = currentEnvScanControllers.ToHashSet();
            commonScanControllers.IntersectWith(currentScanControllers);

            // Example: previous scope {A, B}, new scope {B, C}, active job {C}. The common set is
            // {B}. If B's laser is armed, C's laser is armed too; if not, C's laser is disarmed.
            // Nothing happens on a job change or when no controller survives.
            if (!isJobChanged &&
                currentScanControllers.Any() &&
                commonScanControllers.Any())
            {
                // If the lasers that were on while switching between the two jobs were on and if the previous jobs are the same,
                // the environment should have its own laser state.

                bool wasAnyCommonLaserOn = false;
                // The lookup uses the rebuilt LaserControllerViewModels, so a common controller
                // whose laser has no view model counts as not armed.
                foreach (var existingScanController in commonScanControllers)
                {
                    var existingLaserController = LaserControllerViewModels.FirstOrDefault(x => x.DeviceController == existingScanController.LaserController);
                    if (existingLaserController?.IsArmed == true)
                    {
                        wasAnyCommonLaserOn = true;
                        break;
                    }
                }

                // To keep them the same between previous job and current job lasers.
                var changedScanControllers = currentJobScanControllers.ToHashSet();
                // Only active-job controllers that were not in the previous scope are changed, so
                // lasers that were already in scope keep their state.
                changedScanControllers.ExceptWith(currentScanControllers);

                foreach (var changed in changedScanControllers)
                {
                    if (changed.LaserController != null && changed.IsConnected)
                    {
                        // A failure while arming or disarming one laser is ignored, so the
                        // remaining controllers are still processed and the method still returns
                        // true.
                        try
                        {
                            changed.LaserController.ArmLaser(wasAnyCommonLaserOn);
                        }
                        catch { }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Any of the listed state properties triggers a device refresh. An IsArmed change on a
        /// laser whose master device is a scan controller also publishes LaserEmissionChangedEvent
        /// with an empty job list.
        /// </summary>
        private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DeviceControllerViewModel.IsConnected):
                case nameof(ScanControllerViewModel.IsReadyToMark):
                case nameof(DeviceControllerViewModel.IsInitialized):
                case nameof(LaserControllerViewModel.IsArmed):
                case nameof(LaserControllerViewModel.IsPointerEnabled):
                case nameof(LaserControllerViewModel.HasPointer):
                    {
                        RefreshDevices();
                        break;
                    }
            }

            if (sender is LaserControllerViewModel laserControllerViewModel)
            {
                if (e.PropertyName == nameof(LaserControllerViewModel.IsArmed))
                {
                    if (laserControllerViewModel.MasterDevice is BaseScanController)
                    {
                        _eventAggregator.GetEvent<LaserEmissionChangedEvent>().Publish(new List<JobDefinition>());
                    }
                }
            }
        }

        private void RefreshDevices()
        {
            Dispatcher guiDispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            // FromThread gives null on a thread with no dispatcher, which then also counts as not
            // the GUI thread.
            Dispatcher? currentDispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
            // From another thread, UpdateDevices is queued without waiting. On the GUI thread,
            // Invoke runs it at once, so callers there see the update before continuing.
            if (currentDispatcher != guiDispatcher)
                guiDispatcher.BeginInvoke(new Action(() => UpdateDevices()));
            else
                guiDispatcher.Invoke(() => UpdateDevices());
        }
        /// <summary>
        /// Picks one message in priority order: no scan controller in the active job; then some
        /// scan controller not connected; then all connected but one lacking a laser controller.
        /// With all connected and every laser present, the message stays empty.
        /// </summary>
        private void UpdateMarkingErrorMessage()
        {
            var markingErrorMessage = string.Empty;

            if (!_currentJobScanControllerViewModels.Any())
            {
                markingErrorMessage = GUIResources.NoScancontrollerFound ?? "";
            }
            else if (_currentJobScanControllerViewModels.All(x => x.IsConnected))
            {
                if (_currentJobScanControllerViewModels.Any(x => ((BaseScanController)x.DeviceController).LaserController == null))
                {
                    markingErrorMessage = GUIResources.Executionnolaserconnected ?? "";
                }
            }
            else
            {
                markingErrorMessage = GUIResources.Executionnoscancontrollerconnected ?? "";
            }

            // CanMark might be changed automatically meaning no error message is specified.
            if (!CanMark && ExecuteAllJobs && markingErrorMessage == string.Empty)
            {
                markingErrorMessage = GUIResources.AnotherJobHasProblemAndPreventsExecution;
            }

            MarkingErrorMessage = markingErrorMessage;
        }

        /// <summary>
        /// Set status text and color
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="region">Region to display notification</param>
        private void NotifyWarning(string text, string region = null)
        {
            _eventAggregator.GetEvent<NotifyEvent<string>>().Publish(
                new NotifyEventArgs<string>(text, RegionKey: region));
        }

        /// <summary>
        /// Each step runs only after the previous one passed: job validation, then device status
        /// validation, then process reset, then execution. A null repeat is treated as false.
        /// </summary>
        private void Mark(bool? repeat)
        {
            bool isValid = true;

            // This warning does not stop marking; the checks below still run.
            if(LaserArmed != true && PointerEnabled != true)
            {
                NotifyWarning("Laser not armed.");
            }

            var appConfig = _markerAPI.ConfigurationManager.LoadApplicationConfiguration(ConfigurationLevel.User);
            // Each enabled user setting adds one validator flag. For example, enabling only
            // geometry and closed paths gives Geometry | PathsClosed, and with none enabled the
            // job validation step is skipped.
            JobValidatorCategory categories = (appConfig.ValidateGeometry ? JobValidatorCategory.Geometry : JobValidatorCategory.None) |
                                              (appConfig.ValidateLaserPenSettings ? JobValidatorCategory.LaserPen : JobValidatorCategory.None) |
                                              (appConfig.ValidateScannerPenSettings ? JobValidatorCategory.ScannerPen : JobValidatorCategory.None) |
                                              (appConfig.ValidateRampingPenSettings ? JobValidatorCategory.RampingPen : JobValidatorCategory.None) |
                                              (appConfig.ValidateWobblePenSettings ? JobValidatorCategory.WobblePen : JobValidatorCategory.None) |
                                              (appConfig.ValidatePathsClosed ? JobValidatorCategory.PathsClosed : JobValidatorCategory.None) |
                                              (appConfig.ValidateMotfSettings ? JobValidatorCategory.MotfSettings : JobValidatorCategory.None);

            var isJobValidate = categories != JobValidatorCategory.None;

            if(isJobValidate)
            {
                isValid = ValidateJobDefinitions(categories);
            }

            if(isValid)
            {
                isValid = ValidateDeviceStatus();
            }

            if (isValid)
            {
                ResetProcess();
                // Selected elements are marked only when that option is both visible and chosen.
                Execute(false, IsMarkSelectedVisible == Visibility.Visible && ShouldMarkSelectedJobElements, repeat.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Applies each reset whose mode is WhenMarking to the active job's scan controllers only.
        /// ProcessVariablesChangedEvent is published once afterwards if anything was reset, and
        /// with no active job nothing is reset or published.
        /// </summary>
        private void ResetProcess()
        {
            // If any device is changed, publish ProcessVariablesChangedEvent event to update the View.
            bool shouldPublishProcessVariablesChangedEvent = false;
            // Use the scan controllers of the active job rather than all
            var jobScanControllers = _jobDefinitionService.ActiveJobDefinition?.GetScanControllers() ?? new List<BaseScanController>();
            foreach (BaseScanController scanController in jobScanControllers)
            {
                if (_resetProcessTransformation == ResetMode.WhenMarking)
                {
                    scanController.SetProcessTransformation(dmat4.Identity);
                    shouldPublishProcessVariablesChangedEvent = true;
                }
                if (_resetPowerScale == ResetMode.WhenMarking)
                {
                    scanController.LaserController!.SetPowerScaleMultiplier(1, true);
                    shouldPublishProcessVariablesChangedEvent = true;
                }
                if (_resetSpeedScale == ResetMode.WhenMarking)
                {
                    scanController.SetSpeedScale(1);
                    shouldPublishProcessVariablesChangedEvent = true;
                }
            }

            if (shouldPublishProcessVariablesChangedEvent)
            {
                _eventAggregator.GetEvent<ProcessVariablesChangedEvent>().Publish();
            }
        }

        /// <summary>
        /// Shares Execute with Mark but passes true as the first argument, with no selection or
        /// repeat, and skips Mark's validation and process reset.
        /// </summary>
        private void Upload()
        {
            Execute(true, false, false);
        }
    }
}
