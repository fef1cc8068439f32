/*
 * Bindable state of the delay settings view: the caller fills Controllers with the scan
 * controllers to offer, then reads back the selection and Duration after editing. The setters
 * notify bindings only on a change.
 */
using System.Collections.ObjectModel;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Settings of the delay: the scan controller that runs it and its duration.
    /// </summary>
    public partial class DelayAutomationSettingView : BaseBindableView
    {
        private BaseScanController _selectedController;
        private double _duration;

        public DelayAutomationSettingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Get-only, so a list bound to it keeps the same collection; fill it before the view is
        /// shown.
        /// </summary>
        public ObservableCollection<BaseScanController> Controllers { get; } = new ObservableCollection<BaseScanController>();

        public BaseScanController SelectedController
        {
            get => _selectedController;
            set => SetProperty(ref _selectedController, value);
        }

        public double Duration
        {
            get => _duration;
            set => SetProperty(ref _duration, value);
        }
    }
}
