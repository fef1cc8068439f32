/*
 * Settings view for a spiral marking object that binds to its own nullable properties, such as
 * radius, pitch, turns, direction and spiral type. Every property except IsRectangular reads and
 * writes its backing field through the base view's GetMaskedProperty and SetMaskedProperty. A
 * change of spiral type also refreshes the IsRectangular flag.
 */
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Shared.GUI;
using System;
using System.Windows.Media;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Interaction logic for MarkableSpiralSettingView.xaml
    /// </summary>
    public partial class MarkableSpiralSettingView : BaseSettingsView, IHelpView
    {
        private double? _radius;
        public double? Radius
        {
            get => GetMaskedProperty(_radius);
            set => SetMaskedProperty(ref _radius, value);
        }

        private double? _fixedRadius;
        public double? FixedRadius
        {
            get => GetMaskedProperty(_fixedRadius);
            set => SetMaskedProperty(ref _fixedRadius, value);
        }

        private bool? _useFixedRadius;
        public bool? UseFixedRadius
        {
            get => GetMaskedProperty(_useFixedRadius);
            set => SetMaskedProperty(ref _useFixedRadius, value);
        }

        private double? _pitch;
        public double? Pitch
        {
            get => GetMaskedProperty(_pitch);
            set => SetMaskedProperty(ref _pitch, value);
        }

        private double? _chordLength;
        public double? ChordLength
        {
            get => GetMaskedProperty(_chordLength);
            set => SetMaskedProperty(ref _chordLength, value);
        }

        private double? _startAngle;
        public double? StartAngle
        {
            get => GetMaskedProperty(_startAngle);
            set => SetMaskedProperty(ref _startAngle, value);
        }

        private int? _startTurn;
        public int? StartTurn
        {
            get => GetMaskedProperty(_startTurn);
            set => SetMaskedProperty(ref _startTurn, value);
        }

        private double? _innerRadius;
        public double? InnerRadius
        {
            get => GetMaskedProperty(_innerRadius);
            set => SetMaskedProperty(ref _innerRadius, value);
        }
        private SweepDirection? _orientation;
        public SweepDirection? Orientation
        {
            get => GetMaskedProperty(_orientation);
            set => SetMaskedProperty(ref _orientation, value);
        }
        
        private SpiralDirection? _direction;
        public SpiralDirection? Direction
        {
            get => GetMaskedProperty(_direction);
            set => SetMaskedProperty(ref _direction, value);
        }
        private int? _turns;
        public int? Turns
        {
            get => GetMaskedProperty(_turns);
            set => SetMaskedProperty(ref _turns, value);
        }

        private SpiralType? _jobElementSpiralType;
        public SpiralType? JobElementSpiralType
        {
            get => GetMaskedProperty(_jobElementSpiralType);
            set
            {
                SetMaskedProperty(ref _jobElementSpiralType, value);
                // IsRectangular has no setter of its own, so bindings to it are only re-read
                // because this notification is raised here on every type change.
                RaisePropertyChanged(nameof(IsRectangular));
            }
        }

        /// <summary>
        /// Reads the raw field rather than going through GetMaskedProperty, so it is true only when
        /// the stored type is Rectangular; a null type gives false.
        /// </summary>
        public bool IsRectangular => _jobElementSpiralType is SpiralType.Rectangular;

        private BindablePoint _span;
        public BindablePoint Span
        {
            get => GetMaskedProperty(_span);
            set => SetMaskedProperty(ref _span, value);
        }

        public MarkableSpiralSettingView()
        {
            // The view is its own binding source, and it is set before InitializeComponent so the
            // XAML bindings find this instance as soon as they are created.
            DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// Returns a fixed help destination name as required by IHelpView.
        /// </summary>
        public string GetHelpID() => "nameddest_Chapter_Basic-Marking-Objects";
    }
}
