/*
 * Keeps three flow flags of its own and forwards the holder, the visibility flags and the scale
 * lock to the embedded TransformationView control. As a result, the placement shown and the model
 * matrix returned both come from that control.
 */
using GlmSharp;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.Marker.JobElement.GUI
{
    /// <summary>
    /// The settings every flow shares: whether it runs, whether its content is output as one
    /// job element, and the placement of its holder.
    /// </summary>
    public partial class SharedFlowJobElementSettingsView : BaseSettingsView
    {
        private bool _shouldExecute;
        private bool _outputsSingleJobElement;
        private bool _canOutputSingleJobElement;

        public bool ShouldExecute { get => _shouldExecute; set => SetProperty(ref _shouldExecute, value); }

        public bool OutputsSingleJobElement { get => _outputsSingleJobElement; set => SetProperty(ref _outputsSingleJobElement, value); }

        public bool CanOutputSingleJobElement { get => _canOutputSingleJobElement; set => SetProperty(ref _canOutputSingleJobElement, value); }

        /// <summary>
        /// Setting a holder makes the transformation view reread its placement and bounding box.
        /// </summary>
        public JobElementHolder JobElementHolder
        {
            get => TransformationView.JobElementHolder;
            set => TransformationView.JobElementHolder = value;
        }

        public bool ShowTransformation
        {
            get => TransformationView.ShowTransformation;
            set => TransformationView.ShowTransformation = value;
        }

        public bool ShowBoundingBox
        {
            get => TransformationView.ShowBoundingBox;
            set => TransformationView.ShowBoundingBox = value;
        }

        /// <summary>
        /// Maps onto IsScaleLocked, so a locked ratio ties ScaleX and ScaleY together.
        /// </summary>
        public bool LockTransformationRatio
        {
            get => TransformationView.IsScaleLocked;
            set => TransformationView.IsScaleLocked = value;
        }

        public SharedFlowJobElementSettingsView()
        {
            // Set before InitializeComponent so that the XAML bindings resolve against this view
            // as soon as they are created.
            DataContext = this;
            InitializeComponent();
        }

        public dmat4 GetModelMatrix() => TransformationView.GetModelMatrix();

        /// <summary>
        /// Rereads the holder's placement, overwriting any edits in the transformation view that
        /// were not yet applied.
        /// </summary>
        public void UpdateTransformations() => TransformationView.UpdateBoundBox();
    }
}
