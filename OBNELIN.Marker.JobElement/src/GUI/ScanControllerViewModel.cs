using OBNELIN.Marker.Device.ScanController;
using Prism.Mvvm;

namespace OBNELIN.Marker.JobElement.GUI
{
    /// <summary>
    /// A scan controller in the settings view, and whether the element may run on it.
    /// </summary>
    public class ScanControllerViewModel : BindableBase
    {
        private bool _isSelected;

        public BaseScanController ScanController { get; set; }

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
