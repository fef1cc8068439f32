/*
 * Wraps one tuning preset for editing. The editable name, the active and default flags and the
 * axis values live here, while TuningPreset keeps the values that ResetToDefaultCommand restores.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    using System.Windows.Input;

    using Prism.Commands;
    using Prism.Mvvm;

    using OBNELIN.Marker.Device.ScanHead;

    public class TuningViewModel : BindableBase
    {
        private string _customName;
        private bool _isActive;

        private bool _isDefault;

        public string CustomName
        {
            get => _customName;
            set => SetProperty(ref _customName, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public bool IsDefault
        {
            get => _isDefault;
            set => SetProperty(ref _isDefault, value);
        }

        public TuningPreset TuningPreset { get; set; }

        /// <summary>
        /// Starts as a fresh instance holding zeros; nothing in this class copies TuningPreset's
        /// values into it.
        /// </summary>
        public AxisParameterViewModel Tuning { get; set; }

        public ICommand ResetToDefaultCommand { get; }

        public TuningViewModel()
        {
            Tuning = new AxisParameterViewModel();
            // The command parameter is the name of the property to reset.
            ResetToDefaultCommand = new DelegateCommand<string>(ResetToDefault);
        }

        /// <summary>
        /// Copies the preset's value back for the named property: CustomName from the preset's
        /// Name, and TrackingError or AccelerationTime from its AxisParameter. Any other name does
        /// nothing. TuningPreset must be set first, or the recognised cases throw a
        /// NullReferenceException.
        /// </summary>
        private void ResetToDefault(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(CustomName):
                    CustomName = TuningPreset.Name;
                    break;
                case nameof(AxisParameterViewModel.TrackingError):
                    Tuning.TrackingError = TuningPreset.AxisParameter.TrackingError;
                    break;
                case nameof(AxisParameterViewModel.AccelerationTime):
                    Tuning.AccelerationTime = TuningPreset.AxisParameter.AccelerationTime;
                    break;
            }
        }

        public override string ToString()
        {
            return $"{CustomName} -- {TuningPreset} -- {IsActive} ({IsDefault}) --- {Tuning}";
        }
    }
}
