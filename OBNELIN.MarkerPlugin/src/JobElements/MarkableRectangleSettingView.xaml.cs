/*
 * Backs a WPF settings view for a rectangle element by making itself the data context, so the XAML
 * binds straight to the size, corner radius and ratio-lock properties. Each property keeps its
 * value in a private field but reads and writes it only through the base class's GetMaskedProperty
 * and SetMaskedProperty, keyed by the runtime type and the property name.
 */
using System.Windows;
using GlmSharp;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Interaction logic for MarkableRectangleSettingView.xaml
    /// </summary>
    public partial class MarkableRectangleSettingView : BaseSettingsView, IHelpView
    {
        #region Fields

        private dvec3? _jobElementSize;
        private double? _cornerRadius;
        private bool _lockRatio;

        #endregion

        #region Properties

        /// <summary>
        /// Nullable, so the view can hold no size at all; the vector's components are bound as one
        /// value.
        /// </summary>
        public dvec3? JobElementSize
        {
            get => GetMaskedProperty<dvec3?>(this._jobElementSize, GetType(), nameof(JobElementSize));
            set => SetMaskedProperty(ref this._jobElementSize, value, GetType(), nameof(JobElementSize));
        }

        public double? CornerRadius
        {
            get => GetMaskedProperty<double?>(_cornerRadius, GetType(), nameof(CornerRadius));
            set => SetMaskedProperty(ref this._cornerRadius, value, GetType(), nameof(CornerRadius));
        }

        public bool LockRatio
        {
            get => GetMaskedProperty<bool>(_lockRatio, GetType(), nameof(LockRatio));
            set => SetMaskedProperty(ref this._lockRatio, value, GetType(), nameof(LockRatio));
        }

        #endregion

        #region Constructor

        public MarkableRectangleSettingView()
        {
            // Set before InitializeComponent so the bindings created while the XAML loads resolve
            // against this instance.
            DataContext = this;
            InitializeComponent();
        }

        #endregion

        #region Public members

        /// <summary>
        /// Returns a fixed help identifier for IHelpView.
        /// </summary>
        public string GetHelpID()
            => "nameddest_Chapter_Basic-Marking-Objects";

        #endregion

    }
}
