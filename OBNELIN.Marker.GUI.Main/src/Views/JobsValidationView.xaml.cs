using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Main.Views
{
    public partial class JobsValidationView : BaseBindableView
    {
        /// <summary>
        /// Code-behind only loads the XAML; the bindings target JobsValidationViewModel.
        /// </summary>
        public JobsValidationView() => InitializeComponent();
    }
}
