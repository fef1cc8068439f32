/*
 * Code-behind for the WPF settings view of a helix job element. It holds radius, ratio, Z
 * dimension, turns, a flat-ends flag and a sweep direction as properties for the XAML to bind to.
 * Each setter writes its backing field through the base class's SetProperty, and GetHelpID gives
 * IHelpView a fixed help key.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Interaction logic for MarkableHelixSettingView.xaml
    /// </summary>
    public partial class MarkableHelixSettingView : BaseSettingsView, IHelpView
    {
        #region IHelpView Implementation
        public string GetHelpID()
        {
            return "nameddest_Helix-1620509195";
        }
        #endregion

        public MarkableHelixSettingView()
        {
            // Loads the XAML content only; the fields start at 0, false and SweepDirection's zero
            // value, Counterclockwise.
            InitializeComponent();
        }

        private double _radius;
        public double Radius
        {
            get { return _radius; }
            set { SetProperty(ref _radius, value); }
        }

        private double _ratio;
        public double Ratio
        {
            get { return _ratio; }
            set { SetProperty(ref _ratio, value); }
        }

        private double _zDimension;
        public double ZDimension
        {
            get { return _zDimension; }
            set { SetProperty(ref _zDimension, value); }
        }

        private double _turns;
        public double Turns
        {
            get { return _turns; }
            set { SetProperty(ref _turns, value); }
        }

        private bool _flatEnds = false;
        public bool FlatEnds 
        {
            get { return _flatEnds; }
            set { SetProperty(ref _flatEnds, value); }
        }

        /// <summary>
        /// Typed as WPF's SweepDirection, so the helix's turning sense is limited to Clockwise or
        /// Counterclockwise.
        /// </summary>
        private System.Windows.Media.SweepDirection _orientation;
        public System.Windows.Media.SweepDirection Orientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                SetProperty(ref _orientation, value);
            }
        }
    }
}
