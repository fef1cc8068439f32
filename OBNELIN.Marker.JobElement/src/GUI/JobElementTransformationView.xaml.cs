/*
 * Keeps a local copy of a holder's offset, scale and rotation, read from its MarkableConfiguration
 * by UpdateBoundBox each time JobElementHolder is set. Edits through the bound properties change
 * only these copies. GetModelMatrix turns the copies into a matrix, so the holder changes only if
 * a caller applies that matrix. Rotation is stored in radians and shown in degrees. When the scale
 * is locked, SetScale keeps the ratio between the x and y scale.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;

namespace OBNELIN.Marker.JobElement.GUI
{
    /// <summary>
    /// Shows and edits the placement of a job element holder: offset, scale and rotation about
    /// the z axis, and its bounding box. The edited values become a model matrix through
    /// GetModelMatrix; the holder itself is not changed here.
    /// </summary>
    public partial class JobElementTransformationView : UserControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty _MaskProperty = DependencyProperty.Register(nameof(_Mask), typeof(PropertyMask), typeof(JobElementTransformationView));
        public static readonly DependencyProperty _UnmaskProperty = DependencyProperty.Register(nameof(_Unmask), typeof(object), typeof(JobElementTransformationView));

        private JobElementHolder _jobElementHolder;
        private dvec3 _offset;
        /// <summary>
        /// Defaults to ones, so a view with no holder yields an identity scale rather than a
        /// collapsing zero scale.
        /// </summary>
        private dvec3 _scale = dvec3.Ones;
        private dvec3 _rotation;
        private bool _showTransformation = true;
        private bool _showBoundingBox = true;
        private bool _isScaleLocked;
        private string _boundingBoxText;

        public event PropertyChangedEventHandler PropertyChanged;

        public PropertyMask _Mask { get => (PropertyMask)GetValue(_MaskProperty); set => SetValue(_MaskProperty, value); }
        public object _Unmask { get => GetValue(_UnmaskProperty); set => SetValue(_UnmaskProperty, value); }

        public JobElementHolder JobElementHolder
        {
            get => _jobElementHolder;
            set
            {
                // The holder is reread on every set, even when it is the same holder, which
                // discards any unapplied edits.
                _jobElementHolder = value;
                UpdateBoundBox();
            }
        }

        public bool ShowTransformation { get => _showTransformation; set => Set(ref _showTransformation, value); }
        public bool ShowBoundingBox { get => _showBoundingBox; set => Set(ref _showBoundingBox, value); }
        public bool IsScaleLocked { get => _isScaleLocked; set => Set(ref _isScaleLocked, value); }
        public string BoundingBoxText { get => _boundingBoxText; private set => Set(ref _boundingBoxText, value); }

        /// <summary>
        /// The dvec3 field is changed in place, and Raise picks up the property name, such as
        /// OffsetX, from CallerMemberName.
        /// </summary>
        public double OffsetX { get => _offset.x; set { _offset.x = value; Raise(); } }
        public double OffsetY { get => _offset.y; set { _offset.y = value; Raise(); } }
        public double OffsetZ { get => _offset.z; set { _offset.z = value; Raise(); } }

        /// <summary>
        /// With a locked ratio, changing one scale changes the other by the same factor.
        /// </summary>
        public double ScaleX { get => _scale.x; set => SetScale(value, true); }
        public double ScaleY { get => _scale.y; set => SetScale(value, false); }

        /// <summary>
        /// Stored in radians, converted through ToRadians on set and ToDegree on get, so bindings
        /// work in degrees.
        /// </summary>
        public double RotationZ { get => _rotation.z.ToDegree(); set { _rotation.z = value.ToRadians(); Raise(); } }

        public JobElementTransformationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Built only from the local copies, so unsaved edits are included and the holder is left
        /// unchanged.
        /// </summary>
        public dmat4 GetModelMatrix() => Utils.GetTransformation(_scale, _rotation, _offset);

        /// <summary>
        /// Reads the holder's placement and bounding box again.
        /// </summary>
        public void UpdateBoundBox()
        {
            // With no holder, the fields fall back to zero offset, unit scale and zero rotation.
            var configuration = _jobElementHolder?.MarkableConfiguration;
            _offset = configuration?.Offset ?? dvec3.Zero;
            _scale = configuration?.Scale ?? dvec3.Ones;
            _rotation = configuration?.Rotation ?? dvec3.Zero;
            var boundingBox = _jobElementHolder?.TransformedBoundingBox;
            // A null box gives empty text; otherwise the text is the origin and size in their own
            // string forms.
            BoundingBoxText = boundingBox == null ? string.Empty : $"{boundingBox.Origin} {boundingBox.Size}";
            // An empty property name tells WPF that every property changed, which refreshes the
            // offset, scale and rotation bindings that were set directly above.
            Raise(string.Empty);
        }

        private void SetScale(double value, bool isX)
        {
            var old = isX ? _scale.x : _scale.y;
            if (isX) _scale.x = value; else _scale.y = value;
            // Old scale zero skips the ratio step to avoid dividing by zero. Example: locked,
            // ScaleY 4, and ScaleX goes from 2 to 3; the factor is 1.5, so ScaleY becomes 6.
            if (IsScaleLocked && old != 0)
            {
                if (isX) _scale.y *= value / old; else _scale.x *= value / old;
            }
            // Both are raised because, with the lock on, either axis may have changed.
            Raise(nameof(ScaleX));
            Raise(nameof(ScaleY));
        }

        /// <summary>
        /// No equality check; the value is stored and notified on every call.
        /// </summary>
        private void Set<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            storage = value;
            Raise(propertyName);
        }

        private void Raise([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
