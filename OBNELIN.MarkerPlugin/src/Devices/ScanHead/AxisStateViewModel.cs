/*
 * Carries two bindable per-axis flags, disabled and disabled on preview, plus the tuning view
 * models listed for that axis; ToString reports the two flags.
 */
namespace OBNELIN.MarkerPlugin.Devices.ScanHead
{
    using System.Collections.ObjectModel;

    using Prism.Mvvm;

    public class AxisStateViewModel : BindableBase
    {
        private bool _isDisabledOnPreview;
        private bool _isDisabled;

        public bool IsDisabledOnPreview
        {
            get => _isDisabledOnPreview;
            set => SetProperty(ref _isDisabledOnPreview, value);
        }

        public bool IsDisabled
        {
            get => _isDisabled;
            set => SetProperty(ref _isDisabled, value);
        }
        
        /// <summary>
        /// Getter-only and created once in the constructor, so bound views keep the same instance
        /// and see additions and removals through collection-change notifications.
        /// </summary>
        public ObservableCollection<TuningViewModel> Tunings { get; }

        public AxisStateViewModel()
        {
            Tunings = new ObservableCollection<TuningViewModel>();
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}", IsDisabled, IsDisabledOnPreview);
        }
    }
}
