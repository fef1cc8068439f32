using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    /// <summary>
    /// Settings of a scan head: its correction file, the laser and pointer field calibrations with
    /// the bias limits of that file, and per tuning axis the head information and tunings. The head
    /// fills it and reads it back on OK; Calibrate and Focus tester go through the head's requests,
    /// which the settings dialog handles.
    /// </summary>
    public partial class GenericScanHeadSettingView : BaseBindableView, IDisposable
    {
        private CalibrationsViewModel _calibrations;
        private RefreshTuningResultWrapper _tuningResult;

        public GenericScanHeadSettingView()
        {
            InitializeComponent();
        }

        public CalibrationsViewModel Calibrations
        {
            get => _calibrations;
            set => SetProperty(ref _calibrations, value);
        }

        public RefreshTuningResultWrapper TuningResult
        {
            get => _tuningResult;
            set
            {
                SetProperty(ref _tuningResult, value);
                RaisePropertyChanged(nameof(TuningAxes));
            }
        }

        /// <summary>
        /// The tuning map as rows a binding can read (the items of a value tuple are fields).
        /// </summary>
        public IEnumerable TuningAxes => TuningResult?.TuningMap
            .Select(x => new { Axes = x.Key, Information = x.Value.Item1, State = x.Value.Item2 })
            .ToList();

        /// <summary>
        /// Opens the correction editor; the handler receives the path of the file the editor saved.
        /// </summary>
        public Action<Action<string>> RequestCalibration { get; set; }

        /// <summary>
        /// Opens the focus tester on the laser bias, which it edits in place.
        /// </summary>
        public Action<ObservableCollection<double>> RequestFocusTester { get; set; }

        private void OnCalibrate(object sender, RoutedEventArgs e)
        {
            // The new file also narrows the bias limits (CalibrationsViewModel.CorrectionFile).
            RequestCalibration?.Invoke(path => Calibrations.CorrectionFile = path);
        }

        private void OnFocusTester(object sender, RoutedEventArgs e)
        {
            RequestFocusTester?.Invoke(Calibrations.Laser.Bias);
        }

        private void OnResetCalibration(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as CalibrationViewModel)?.Reset();
        }

        public void Dispose()
        {
            Calibrations?.Dispose();
        }
    }
}
