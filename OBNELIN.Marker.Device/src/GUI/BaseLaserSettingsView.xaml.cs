/*
 * Provides a WPF settings panel that edits the power-related fields of a laser profile and shows
 * or hides controls according to the laser controller's feature flags. The LaserProfile dependency
 * property is the source of truth: most power properties read through to it, with defaults when it
 * is null, and write straight into it. Its change callback re-raises their notifications so
 * bindings refresh. Setting LType turns feature flags into visibility and enable properties.
 * Button handlers pick calibration and correction files through file dialogs, or launch an
 * external calibration tool and read back the file it reports as saved. A small companion view
 * holds dialog start directories and binds to itself.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;
using QuickConverter;
using System.Windows.Controls;

namespace OBNELIN.Marker.Device.GUI
{
    /// <summary>
    /// Interaction logic for BaseLaserSettingsView.xaml
    /// </summary>
    public partial class BaseLaserSettingsView : BaseBindableView, IHelpView
    {

        /// <summary>
        /// Holds a controller-specific settings control supplied from outside; SetProperty raises
        /// the change notification so the layout can show the new control.
        /// </summary>
        Control _customSettingsView;
        public Control CustomSettingsView
        {
            get
            {
                return _customSettingsView;
            }
            set
            {
                SetProperty(ref _customSettingsView, value);
            }
        }


        /// <summary>
        /// Runs only when a different LaserProfile object is assigned, not when fields inside the
        /// same profile change. The profile-backed properties have no storage of their own, so each
        /// one is re-announced to make bindings read from the new profile. SecondaryPowerActive is
        /// cached, so it is recomputed here, and the converter scale is refreshed for the new
        /// profile's validation unit.
        /// </summary>
        static void OnLaserProfileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static, so it first checks that the owner really is this view type.
            if (!(d is BaseLaserSettingsView control))
                return;
            control.RaisePropertyChanged("PowerCalibrationFile");
            control.RaisePropertyChanged("PowerCorrectionFile");
            control.RaisePropertyChanged("SecondaryPowerCalibrationFile");
            control.RaisePropertyChanged("SecondaryPowerTarget");
            control.SecondaryPowerActive = control.SecondaryPowerTarget != PowerTarget.None;
            control.RaisePropertyChanged("MinPower");
            control.RaisePropertyChanged("MaxPower");
            control.RaisePropertyChanged("ValidationPowerUnit");
            control.RaisePropertyChanged("PowerScale");
            control.RaisePropertyChanged("EnablePowerCalibration");
            // This runs last so that MinPower and MaxPower are announced again after the scale
            // matches the new profile's unit.
            control.UpdatePowerConverter();
        }

        public LaserProfile LaserProfile
        {
            get
            {
                return (LaserProfile)GetValue(LaserProfileProperty);
            }
            set
            {
                SetValue(LaserProfileProperty, value);
            }
        }
        /// <summary>
        /// Registered with a null default and the change callback above. While it is null, the
        /// getters return defaults, but the setters of profile-backed properties assume a profile
        /// has already been assigned.
        /// </summary>
        public static DependencyProperty LaserProfileProperty =
            DependencyProperty.Register("LaserProfile", typeof(LaserProfile), typeof(BaseLaserSettingsView),
                                        new PropertyMetadata(null, OnLaserProfileChanged));

        /// <summary>
        /// Start folder for the calibration file dialog; it is used only if the directory exists.
        /// </summary>
        public string PowerCalibrationPath
        {
            get { return (string)GetValue(PowerCalibrationPathProperty); }
            set { SetValue(PowerCalibrationPathProperty, value); }
        }

        public static DependencyProperty PowerCalibrationPathProperty =
            DependencyProperty.Register("PowerCalibrationPath", typeof(string), typeof(BaseLaserSettingsView));

        /// <summary>
        /// Start folder for the correction file dialog; it is used only if the directory exists.
        /// </summary>
        public string PowerCorrectionPath
        {
            get { return (string)GetValue(PowerCorrectionPathProperty); }
            set { SetValue(PowerCorrectionPathProperty, value); }
        }

        public static DependencyProperty PowerCorrectionPathProperty =
            DependencyProperty.Register("PowerCorrectionPath", typeof(string), typeof(BaseLaserSettingsView));

        public bool AutoConfigureIO
        {
            get { return (bool)GetValue(AutoConfigureIOProperty); }
            set { SetValue(AutoConfigureIOProperty, value); }
        }

        public static DependencyProperty AutoConfigureIOProperty =
            DependencyProperty.Register("AutoConfigureIO", typeof(bool), typeof(BaseLaserSettingsView));

        LaserControllerFeatureType _lType;
        /// <summary>
        /// Setting the flags recomputes every feature-dependent visibility in one pass. For
        /// example, a value with only Simmer and Tickle set makes SimmerVis and TickleVis visible,
        /// gives the other visibilities the value ToVisibility returns for false, and sets
        /// PowerTargetEnabled to false.
        /// </summary>
        public LaserControllerFeatureType LType
        {
            get
            {
                return _lType;
            }
            set
            {
                SetProperty(ref _lType, value);
                SimmerVis = value.HasFlag(LaserControllerFeatureType.Simmer).ToVisibility();
                SecondaryPowerSettingsVis = value.HasFlag(LaserControllerFeatureType.IndependentSecondaryPower).ToVisibility();
                // Unlike its neighbours, this flag enables the power target choice rather than
                // showing or hiding it.
                PowerTargetEnabled = value.HasFlag(LaserControllerFeatureType.HighSpeedAnalogPowerOutput);
                TickleVis = value.HasFlag(LaserControllerFeatureType.Tickle).ToVisibility();
                GateModulatesLmVis = value.HasFlag(LaserControllerFeatureType.ModulationDirectionInvert).ToVisibility();
                LatchVis = value.HasFlag(LaserControllerFeatureType.EOJLatch).ToVisibility();
                LaserSyncVis = value.HasFlag(LaserControllerFeatureType.LaserSync).ToVisibility();
                AutoConfigureIOVis = value.HasFlag(LaserControllerFeatureType.AutoConfigureIO).ToVisibility();
                // Frequency and FPS settings are shown whatever flags are set.
                FrequencyVis = Visibility.Visible;
                FpsVis = Visibility.Visible;
            }
        }

        Visibility _simmerVis;
        public Visibility SimmerVis
        {
            get
            {
                return _simmerVis;
            }
            set
            {
                SetProperty(ref _simmerVis, value);
            }
        }

        Visibility _frequencyVis;
        public Visibility FrequencyVis
        {
            get
            {
                return _frequencyVis;
            }
            set
            {
                SetProperty(ref _frequencyVis, value);
            }
        }

        bool _powerTargetEnabled;
        public bool PowerTargetEnabled
        {
            get
            {
                return _powerTargetEnabled;
            }
            set
            {
                SetProperty(ref _powerTargetEnabled, value);
            }
        }

        Visibility _tickleVis;
        public Visibility TickleVis
        {
            get
            {
                return _tickleVis;
            }
            set
            {
                SetProperty(ref _tickleVis, value);
            }
        }

        Visibility _extendedSettingsVis;

        Visibility _fpsVis;
        public Visibility FpsVis
        {
            get
            {
                return _fpsVis;
            }
            set
            {
                SetProperty(ref _fpsVis, value);
            }
        }

        public Visibility ExtendedSettingsVis
        {
            get
            {
                return _extendedSettingsVis;
            }
            set
            {
                SetProperty(ref _extendedSettingsVis, value);
            }
        }

        Visibility _gateModulatesLmVis;
        public Visibility GateModulatesLmVis
        {
            get
            {
                return _gateModulatesLmVis;
            }
            set
            {
                SetProperty(ref _gateModulatesLmVis, value);
            }
        }

        Visibility _laserSyncVis;
        public Visibility LaserSyncVis
        {
            get
            {
                return _laserSyncVis;
            }
            set
            {
                SetProperty(ref _laserSyncVis, value);
            }
        }

        Visibility _latchVis;
        public Visibility LatchVis
        {
            get
            {
                return _latchVis;
            }
            set
            {
                SetProperty(ref _latchVis, value);
            }
        }

        /// <summary>
        /// Passes straight through to the profile: reading with no profile gives null, and writing
        /// needs one. The notification is raised here because this view does not observe the
        /// profile object itself.
        /// </summary>
        public string PowerCalibrationFile
        {
            get
            {
                return LaserProfile?.PowerCalibrationFile;
            }
            set
            {
                LaserProfile.PowerCalibrationFile = value;
                RaisePropertyChanged();
            }
        }

        public string PowerCorrectionFile
        {
            get
            {
                return LaserProfile?.PowerCorrectionFile;
            }
            set
            {
                LaserProfile.PowerCorrectionFile = value;
                RaisePropertyChanged();
            }
        }

        public string SecondaryPowerCalibrationFile
        {
            get
            {
                return LaserProfile?.SecondaryPowerCalibrationFile;
            }
            set
            {
                LaserProfile.SecondaryPowerCalibrationFile = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Returns 0 when no profile is assigned, so a bound numeric field shows 0 instead of
        /// failing.
        /// </summary>
        public double MinPower
        {
            get
            {
                return LaserProfile?.MinPower ?? 0;
            }
            set
            {
                LaserProfile.MinPower = value;
                RaisePropertyChanged();
            }
        }

        public double MaxPower
        {
            get
            {
                return LaserProfile?.MaxPower ?? 0;
            }
            set
            {
                LaserProfile.MaxPower = value;
                RaisePropertyChanged();
            }
        }


        Visibility _secondaryPowerSettingsVis;
        public Visibility SecondaryPowerSettingsVis
        {
            get
            {
                return _secondaryPowerSettingsVis;
            }
            set
            {
                SetProperty(ref _secondaryPowerSettingsVis, value);
            }
        }

        /// <summary>
        /// Returns None when there is no profile. Setting it also updates SecondaryPowerActive;
        /// choosing None, for example, makes it false.
        /// </summary>
        public PowerTarget SecondaryPowerTarget
        {
            get
            {
                return LaserProfile?.SecondaryPowerTarget ?? PowerTarget.None;
            }
            set
            {
                LaserProfile.SecondaryPowerTarget = value;
                RaisePropertyChanged();
                SecondaryPowerActive = value != PowerTarget.None;
            }
        }

        /// <summary>
        /// Because this value is cached rather than computed, it has to be refreshed both here and
        /// in OnLaserProfileChanged whenever the target can change.
        /// </summary>
        bool _secondaryPowerActive; // this is a custom property, because we need to update it sometimes when a partent property changes
        public bool SecondaryPowerActive
        {
            get { return _secondaryPowerActive; }
            set { SetProperty(ref _secondaryPowerActive, value); }
        }

        Visibility _autoConfigureIOVis;
        public Visibility AutoConfigureIOVis
        {
            get
            {
                return _autoConfigureIOVis;
            }
            set
            {
                SetProperty(ref _autoConfigureIOVis, value);
            }
        }

        /// <summary>
        /// Returns Watts when there is no profile. Changing the unit also rescales the validation
        /// converter, which re-announces MinPower and MaxPower.
        /// </summary>
        public PowerUnit ValidationPowerUnit
        {
            get
            {
                return LaserProfile?.ValidationPowerUnit ?? PowerUnit.Watts;
            }
            set
            {
                LaserProfile.ValidationPowerUnit = value;
                RaisePropertyChanged();
                UpdatePowerConverter();
            }
        }

        /// <summary>
        /// Returns 1 when there is no profile. Because ValidatorVisible depends on this value, it
        /// is re-announced too.
        /// </summary>
        public double PowerScale
        {
            get { return LaserProfile?.PowerScale ?? 1; }
            set
            {
                LaserProfile.PowerScale = value;
                RaisePropertyChanged();
                RaisePropertyChanged("ValidatorVisible");
            }
        }

        /// <summary>
        /// Returns false when there is no profile. ValidatorVisible is re-announced for the same
        /// reason as with PowerScale.
        /// </summary>
        public bool EnablePowerCalibration
        {
            get => LaserProfile?.EnablePowerCalibration ?? false;
            set
            {
                LaserProfile.EnablePowerCalibration = value;
                RaisePropertyChanged();
                RaisePropertyChanged("ValidatorVisible");
            }
        }

        /// <summary>
        /// True only when calibration is enabled and the scale is not 1. A scale of 0.5 with
        /// calibration on gives true; a scale of 1 gives false whatever the calibration setting is.
        /// </summary>
        public bool ValidatorVisible => PowerScale != 1 && EnablePowerCalibration;

        private string _powerCalibrationToolPath;
        public string PowerCalibrationToolPath
        {
            get { return _powerCalibrationToolPath; }
            set
            {
                SetProperty(ref _powerCalibrationToolPath, value);
            }
        }

        private string _powerCalibrationToolToolTip;
        public string PowerCalibrationToolToolTip
        {
            get { return _powerCalibrationToolToolTip; }
            set
            {
                SetProperty(ref _powerCalibrationToolToolTip, value);
            }
        }

        /// <summary>
        /// The tokenizer registrations happen before InitializeComponent, so binding expressions
        /// parsed while the XAML loads can already use these types and the LINQ extension methods.
        /// After that, the constructor looks for the calibration tool.
        /// </summary>
        public BaseLaserSettingsView()
        {
            // Allow Equations to use FElement Types as Literals
            EquationTokenizer.AddNamespace(typeof(object));
            EquationTokenizer.AddNamespace(typeof(Visibility));
            EquationTokenizer.AddExtensionMethods(typeof(System.Linq.Enumerable));

            InitializeComponent();
            // Checks the 64-bit Program Files folder first, then the x86 one; the first existing
            // path wins. If neither exists, the path stays null and the tooltip switches to the
            // install prompt.
            string path1 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"OBNELIN\SP-ICE-3\SPICE3Tools\SPICE3PowerCalibrator.exe");
            string path2 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"OBNELIN\SP-ICE-3\SPICE3Tools\SPICE3PowerCalibrator.exe");
            PowerCalibrationToolPath = System.IO.File.Exists(path1) ? path1 : (System.IO.File.Exists(path2) ? path2 : null);
            PowerCalibrationToolToolTip = PowerCalibrationToolPath != null ? GUIResources.LaunchPowerCalibrationTool : GUIResources.InstallSPICE3;
        }

        /// <summary>
        /// Looks up the shared ScaleConverter resource and does nothing if it is missing. Watts
        /// gives a scale of 100 and any other unit gives 1; MinPower and MaxPower are then
        /// re-announced so the displayed values use the new scale.
        /// </summary>
        private void UpdatePowerConverter()
        {
            if (TryFindResource("PowerValidationConverter") is ScaleConverter converter)
            {
                converter.Scale = ValidationPowerUnit == PowerUnit.Watts ? 100 : 1;
                RaisePropertyChanged("MinPower");
                RaisePropertyChanged("MaxPower");
            }
        }

        /// <summary>
        /// Both calibration buttons share DoSetCalibrationFile: index 0 selects the primary file
        /// and 1 the secondary.
        /// </summary>
        private void SetCalibrationFile(object sender, RoutedEventArgs e)
        {
            DoSetCalibrationFile(0);
        }
        private void SetSecondaryCalibrationFile(object sender, RoutedEventArgs e)
        {
            DoSetCalibrationFile(1);
        }

        /// <summary>
        /// Opens a dialog filtered to .pcl files, with an all-files fallback. It starts in
        /// PowerCalibrationPath when that directory exists; otherwise an empty initial directory
        /// leaves the choice to the dialog. Cancelling leaves the profile unchanged. Any index
        /// other than 1 targets the primary file.
        /// </summary>
        void DoSetCalibrationFile(int index)
        {
            // open file download dialog
            string inidir = Directory.Exists(PowerCalibrationPath) ? PowerCalibrationPath : string.Empty;

            ObrotorOpenFileDialog dlg = new ObrotorOpenFileDialog();
            dlg.Dialog.Title = "Select power calibration file";
            dlg.Dialog.InitialDirectory = inidir;
            // Configure open file dialog box
            dlg.Filter = "Power Calibration File|*.pcl|All files|*.*";
            // Show open file dialog box
            bool result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // The path is written through the view property rather than the profile, so
                // bindings are notified.
                if (index == 1)
                    this.SecondaryPowerCalibrationFile = dlg.FileName;
                else
                    this.PowerCalibrationFile = dlg.FileName;
            }

        }

        /// <summary>
        /// Follows the same pattern for the correction file, using the .pc3 filter and
        /// PowerCorrectionPath as the start folder.
        /// </summary>
        private void SetCorrectionFile(object sender, RoutedEventArgs e)
        {
            // open file download dialog
            string inidir = Directory.Exists(PowerCorrectionPath) ? PowerCorrectionPath : string.Empty;

            ObrotorOpenFileDialog dlg = new ObrotorOpenFileDialog();
            dlg.Dialog.Title = "Select power correction file";
            dlg.Dialog.InitialDirectory = inidir;
            // Configure open file dialog box
            dlg.Filter = "Power Corrections File|*.pc3|All files|*.*";
            // Show open file dialog box
            bool result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                this.PowerCorrectionFile = dlg.FileName;
            }
        }

        /// <summary>
        /// Returns a fixed help topic identifier for IHelpView.
        /// </summary>
        public string GetHelpID()
        {
            return "nameddest_Chapter_Laser-Controller-Configuration";
        }

        /// <summary>
        /// Decides between primary and secondary by comparing the sender with the first calibration
        /// button. The current file is quoted so a path with spaces arrives as a single argument,
        /// while a null or empty file is passed unchanged.
        /// </summary>
        private async void OpenCalibrationTool(object sender, RoutedEventArgs e)
        {
            bool isIndex0 = sender == btnOpenPowerCalibration0;
            string file = isIndex0 ? PowerCalibrationFile : SecondaryPowerCalibrationFile;
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = PowerCalibrationToolPath,
                Arguments = string.IsNullOrEmpty(file) ? file : "\"" + file + "\""
            };
            var process = Process.Start(startInfo);
            // Polls every 200 ms with await instead of waiting on the process, so the UI thread
            // stays responsive while the tool is open.
            while (!process.HasExited)
                await Task.Delay(200);
            // check if user saved it to file?
            string statusFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"OBNELIN\SPICE3PowerCalibrator\LastSavedFile.txt");
            // Only exit code 2 together with an existing status file in local application data
            // leads on to reading the saved path; any other outcome keeps the current selection.
            if (process.ExitCode != 2 || !File.Exists(statusFilePath))
                return;
            // The status file's whole text is taken as the saved path, and it must name an
            // existing file before it replaces the selected calibration file.
            string savedFilePath = File.ReadAllText(statusFilePath);
            if (!File.Exists(savedFilePath))
                return;
            // load it back into input
            if (isIndex0)
                PowerCalibrationFile = savedFilePath;
            else
                SecondaryPowerCalibrationFile = savedFilePath;
        }
    }



    /// <summary>
    /// Holds the start directories for the file dialogs as notifying properties.
    /// </summary>
    public class CommonLaserSettingsView : BaseBindableView
    {

        private string _powerCalibrationPath;
        public string PowerCalibrationPath
        {
            get { return _powerCalibrationPath; }
            set
            {
                SetProperty(ref _powerCalibrationPath, value);
            }
        }

        private string _powerCorrectionPath;
        public string PowerCorrectionPath
        {
            get { return _powerCorrectionPath; }
            set
            {
                SetProperty(ref _powerCorrectionPath, value);
            }
        }
        public CommonLaserSettingsView()
        {
            // Makes the view its own binding source, so its XAML can bind directly to
            // PowerCalibrationPath and PowerCorrectionPath.
            DataContext = this;
        }
    }



}
