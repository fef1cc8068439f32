/*
 * A view that edits the segment mode of an OptimizationSettings object through a combo box. Index
 * 0 means no segmenting, 1 sets Sort.Segment, and 2 sets Sort.SegmentByTime. Assigning the
 * settings property derives the combo selection from the two flags. Changing the selection writes
 * the flags back and sets TimeEnabled and DistanceEnabled for the view's bindings. IsMultiHead is
 * a plain bool dependency property defaulting to false.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Configuration;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Common.Views
{
    public partial class OptimizationView : BaseBindableView
    {
        private bool _timeEnabled;
        private bool _distanceEnabled;

        public OptimizationSettings OptimizationSettings
        {
            get => (OptimizationSettings)GetValue(OptimizationSettingsProperty);
            set => SetValue(OptimizationSettingsProperty, value);
        }

        public static DependencyProperty OptimizationSettingsProperty =
            DependencyProperty.Register(nameof(OptimizationSettings), typeof(OptimizationSettings),
                typeof(OptimizationView), new PropertyMetadata((d, e) =>
                {
                    OptimizationView owner = (OptimizationView)d;
                    OptimizationSettings value = (OptimizationSettings)e.NewValue;
                    if (value is null) return;

                    // Segment takes precedence: if both flags are true, index 1 is chosen.
                    owner.cmbSegmentMode.SelectedIndex = value.Sort.Segment ? 1 :
                        value.Sort.SegmentByTime ? 2 : 0;
                }));

        public static readonly DependencyProperty IsMultiHeadProperty =
            DependencyProperty.Register(nameof(IsMultiHead), typeof(bool), typeof(OptimizationView),
                new PropertyMetadata(false));

        public bool IsMultiHead
        {
            get => (bool)GetValue(IsMultiHeadProperty);
            set => SetValue(IsMultiHeadProperty, value);
        }

        public bool TimeEnabled
        {
            get => _timeEnabled;
            set => SetProperty(ref _timeEnabled, value);
        }

        public bool DistanceEnabled
        {
            get => _distanceEnabled;
            set => SetProperty(ref _distanceEnabled, value);
        }

        public OptimizationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OptimizationSettings is dereferenced without a null check, so it must be set before the
        /// selection can change.
        /// </summary>
        private void SegmentModeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool timeEnabled = false;
            bool distanceEnabled = false;

            switch (cmbSegmentMode.SelectedIndex)
            {
                // Any other index, including -1 when nothing is selected, clears both flags and
                // leaves both inputs disabled.
                default:
                    OptimizationSettings.Sort.Segment = OptimizationSettings.Sort.SegmentByTime = false;
                    break;

                case 1:
                    OptimizationSettings.Sort.Segment = true;
                    OptimizationSettings.Sort.SegmentByTime = false;
                    distanceEnabled = true;
                    break;

                // The time mode enables both the time and the distance inputs, while mode 1
                // enables only distance.
                case 2:
                    OptimizationSettings.Sort.Segment = false;
                    OptimizationSettings.Sort.SegmentByTime = true;
                    timeEnabled = true;
                    distanceEnabled = true;
                    break;
            }

            // Both flags are assigned on every change, so switching back to mode 0 disables both
            // inputs again.
            TimeEnabled = timeEnabled;
            DistanceEnabled = distanceEnabled;
        }
    }
}
