/*
 * Collects the settings for a new measurement table: grid rows and columns (optionally
 * ratio-locked), which of the field correction's layers and magnifications to measure, the
 * measurement mode, the editable axes, lens travel and Z spacing. Setting Layers or Magnifications
 * rebuilds a row of combo boxes. Each box lists every layer or magnification of the field
 * correction, and the defaults are spread evenly. In Z-lines mode the first layer choice feeds a Z
 * conversion factor that sets the scale of the LtmConverter resource. OK checks the grid size, the
 * axis choice and that selections are distinct, then stores the sorted chosen indices in
 * LayersSelected and MagnificationsSelected.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using OBNELIN.Marker.Corrections;
using OBNELIN.Shared.GUI;

using static OBNELIN.Marker.Corrections.MeasurementTable;

namespace MultiPointEditor.Common
{
    using Controls;

    public partial class NewTableDialog : MetroDialog, INotifyPropertyChanged
    {
        #region Member

        private readonly FieldCorrection _fieldCorrection;
        private int _layers = 2;
        private int _rows = 0;
        private int _columns = 0;
        private int _magnifications = 1;
        /// <summary>
        /// Set while Rows or Columns updates the other, so the nested setter stores its value
        /// without scaling back.
        /// </summary>
        private bool _suspendUpdate;
        private readonly double _lensTravel;
        private double _deltaZ = 14299;
        /// <summary>
        /// Reciprocal of the approximate Z conversion factor, used as the converter scale when
        /// focus is selected.
        /// </summary>
        private double _conversionFactor;
        #endregion /* Member */

        #region Ctor

        public NewTableDialog(FieldCorrection fieldCorrection, int columns, int rows, int layers, int magnifications, int?[] layersSelected, int?[] magnificationsSelected, MeasurementType mode, double deltaZ)
        {
            InitializeComponent();

            // Assigned before Layers and Magnifications below, because their setters build combo
            // boxes from it.
            _fieldCorrection = fieldCorrection;
            LayersSelected = layersSelected;

            Layers = layers;
            Magnifications = magnifications;
            MagnificationsSelected = magnificationsSelected;
            // Assigned to the fields directly so the ratio lock in the Rows and Columns setters
            // does not rescale one from the other.
            _rows = rows;
            _columns = columns;
            // Layer and magnification inputs are enabled only when the field correction has more
            // than one to choose from.
            tbLayers.IsEnabled = lbLayers.IsEnabled = _fieldCorrection.Layers > 1;
            tbMagnifications.IsEnabled = lbMagnifications.IsEnabled = _fieldCorrection.Magnifications > 1;

            _lensTravel = fieldCorrection.OpticalParam.MaxLensTravel;
            DeltaZ = deltaZ;

            switch (mode)
            {
                case MeasurementType.Errors:
                    cmbMode.SelectedIndex = 0;
                    break;
                case MeasurementType.Absolut:
                    cmbMode.SelectedIndex = 1;
                    break;
                case MeasurementType.Z_Lines:
                    cmbMode.SelectedIndex = 2;
                    break;
                default:
                    break;
            }
            DataContext = this;
        }
        #endregion /* Ctor */

        #region Public Properties

        public bool IsRatioLocked { get; set; } = true;

        public int Layers {
            get {
                return _layers;
            }
            set {
                _layers = value;
                OnPropertyChanged();
                // Rebuilds the combo boxes first; UpdateConversionFactor reads the first one, so
                // this order is required.
                generateLayers();
                UpdateConversionFactor();
            }
        }

        public int Rows {
            get {
                return _rows;
            }
            set {
                // Scales the other value by new/old, multiplying first; an old 0 has no ratio to
                // keep. Integer division truncates: 10 columns, 3 rows, rows set to 4 gives
                // 40 / 3 = 13 columns.
                if (IsRatioLocked && !_suspendUpdate && _rows != 0)
                {
                    // Without this flag the nested Columns setter would scale Rows again and
                    // recurse.
                    _suspendUpdate = true;
                    Columns = _columns * value / _rows;
                    _suspendUpdate = false;
                }
                // Stored after scaling, since the scaling above divides by the old row count.
                _rows = value;
                OnPropertyChanged();
            }
        }

        public int Columns {
            get {
                return _columns;
            }
            set {
                // Mirror of the Rows setter; the nested Rows call sees the flag set and stores its
                // scaled value without touching Columns.
                if (IsRatioLocked && !_suspendUpdate && _columns != 0)
                {
                    _suspendUpdate = true;
                    Rows = _rows * value / _columns;
                    _suspendUpdate = false;
                }
                _columns = value;
                OnPropertyChanged();
            }
        }
        public int Magnifications {
            get {
                return _magnifications;
            }
            set {
                _magnifications = value;
                OnPropertyChanged();
                generateMagnifications();
            }
        }

        public MeasurementType Mode {
            get {
                // Falls back to Z_Lines whenever neither of the first two items is selected.
                return cbiError!.IsSelected ? MeasurementType.Errors :
                       cbiAbsolut!.IsSelected ? MeasurementType.Absolut : MeasurementType.Z_Lines;
            }
        }

        public bool[] Visability {
            get {
                // Order is X, Y, Z; an unchecked or indeterminate box gives false.
                return new bool[] { cbEditX.IsChecked == true, cbEditY.IsChecked == true, cbEditZ.IsChecked == true };
            }
        }
        public double MaxLensTravel {
            get {
                return Convert.ToDouble(tbMaxLensTravel.Text) * 1000d;
            }
        }
        public double DeltaZ {
            get {
                return _deltaZ;
            }
            set {
                _deltaZ = value;
                OnPropertyChanged();
            }
        }
        public int?[] LayersSelected { get; private set; }
        public int?[] MagnificationsSelected { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        #endregion /* Public Properties */

        #region Event Handler

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Each failed check shows a message and returns without closing, so the dialog stays
            // open.
            if (Rows < 2 || Columns < 2)
            {
                MessageBox.Show("Number of columns/rows must be at least two.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An axis is required only in Errors mode.
            if (cbiError!.IsSelected && cbEditX.IsChecked != true && cbEditY.IsChecked != true && cbEditZ.IsChecked != true)
            {
                MessageBox.Show("Select at least one axis to update", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            LayersSelected = new int?[wpLayers.Children.Count];
            for (int n = 0; n < wpLayers.Children.Count; n++)
            {
                ComboBox? comboBox = wpLayers.Children[n] as ComboBox;
                // Each Tag is the field correction's layer index, not the item position, because
                // the items run from the highest index down.
                LayersSelected[n] = (int?)((ComboBoxItem)comboBox!.SelectedItem).Tag;
            }
            // Distinct drops duplicates, so a shorter count means two combo boxes picked the same
            // layer.
            if (LayersSelected.Length != LayersSelected.Distinct().Count())
            {
                MessageBox.Show("Selected layers must be different.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Sorted ascending so callers get the indices in layer order, whatever the combo box
            // order.
            Array.Sort(LayersSelected);

            MagnificationsSelected = new int?[wpMagnifications.Children.Count];
            for (int n = 0; n < wpMagnifications.Children.Count; n++)
            {
                ComboBox? comboBox = wpMagnifications.Children[n] as ComboBox;
                MagnificationsSelected[n] = (int?)((ComboBoxItem)comboBox!.SelectedItem).Tag;
            }
            if (MagnificationsSelected.Length != MagnificationsSelected.Distinct().Count())
            {
                MessageBox.Show("Selected layers must be different.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Array.Sort(MagnificationsSelected);

            DialogResult = true;
            Close();
        }

        static bool IsTextAllowed(string text)
        {
            // Any run of non-digit characters matches, so only digits-only text is allowed; empty
            // text is allowed too.
            Regex regex = new("[^0-9]+"); // regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled discards the typed text, so minus signs and decimal points
            // cannot be typed.
            e.Handled = !IsTextAllowed(e.Text);
        }

        #endregion /* Event Handler */

        #region Functions

        private void generateLayers()
        {
            if (wpLayers == null)
                return;
            wpLayers.Children.Clear();
            epLayers.IsEnabled = false;
            // Clamped before the count check, so the check uses the clamped value. A single
            // layer needs no choice, so the expander stays disabled.
            _layers = Math.Min(_fieldCorrection.Layers, _layers);
            if (Layers < 2) return;

            epLayers.IsEnabled = true;
            for (int n = 0; n < Layers; n++)
            {
                ComboBox comboBox = new();

                // Z of layer 0 in field units; each step adds FieldSize.Z divided by the layer
                // count minus one, and dividing by 1000 gives mm. With FieldSize.Z 20000, offset 0
                // and 5 layers, layer 4 shows (-10000 + 4 * 5000) / 1000 = 10.00 mm.
                double lower = -_fieldCorrection.OpticalParam.FieldSize.Z / 2 - _fieldCorrection.OpticalParam.FieldOffset.Z;
                for (int i = _fieldCorrection.Layers - 1; i >= 0; i--)
                {
                    double value = (lower + i * (_fieldCorrection.OpticalParam.FieldSize.Z / (_fieldCorrection.Layers - 1))) / 1000;
                    comboBox.Items.Add(new ComboBoxItem { Content = $"{i} ({value:N2} mm) ", Tag = i });
                }

                // Spreads the defaults from the lowest layer to the highest. With 5 field layers
                // and Layers 3, n=0 gives 4/2*2 = 4 (layer 0), n=1 gives 2 (layer 2) and n=2 gives
                // 0 (layer 4). Convert.ToInt32 rounds halves to even.
                comboBox.SelectedIndex = Convert.ToInt32(((double)(_fieldCorrection.Layers - 1)) / (Layers - 1) * (Layers - n - 1));

                comboBox.Margin = new Thickness(0, 0, 3, 3);
                wpLayers.Children.Add(comboBox);
                // Only the first combo box is hooked, because UpdateConversionFactor reads only
                // that one.
                if (n == 0) comboBox.SelectionChanged += OnModeChanged;
            }
        }
        private void generateMagnifications()
        {
            if (wpMagnifications == null)
                return;
            wpMagnifications.Children.Clear();
            epMagnifications.IsEnabled = false;
            // Clamped to the available count as with layers; a single magnification leaves the
            // expander disabled and builds nothing.
            _magnifications = Math.Min(_fieldCorrection.Magnifications, _magnifications);
            if (_magnifications < 2) return;

            epMagnifications.IsEnabled = true;
            for (int n = 0; n < _magnifications; n++)
            {
                ComboBox comboBox = new();

                double start = 1;
                for (int i = _fieldCorrection.Magnifications - 1; i >= 0; i--)
                {
                    // Linear from 1x at index 0 up to MaxMagnification at the top index, so
                    // MaxMagnification 3 with 3 steps gives 1.00, 2.00 and 3.00 x.
                    var magnification = start + i * ((_fieldCorrection.OpticalParam.MaxMagnification - 1) / (_fieldCorrection.Magnifications - 1));
                    comboBox.Items.Add(new ComboBoxItem { Content = $"{i} ({magnification:N2} x) ", Tag = i });
                }

                // Same even spread of defaults as for layers.
                comboBox.SelectedIndex = Convert.ToInt32(((double)(_fieldCorrection.Magnifications - 1)) / (_magnifications - 1) * (_magnifications - n - 1));

                comboBox.Margin = new Thickness(0, 0, 3, 3);
                wpMagnifications.Children.Add(comboBox);
            }
        }
        #endregion /* Function */

        #region ViewBoxModel
        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConversionFactor();
        }

        private void UpdateConversionFactor()
        {
            // Only Z-lines mode uses the factor; otherwise the previous scale stays.
            if (cbiZLine?.IsSelected != true || _fieldCorrection?.Rows == 1)
                return;

            double lower = 0;
            // With fewer than two layers no combo boxes exist, so Z 0 is used.
            if (Layers >= 2)
            {
                int index = (int)((ComboBoxItem)(wpLayers.Children[0] as ComboBox)!.SelectedItem).Tag;
                // Z of the first selected layer: index 2 of 5 layers with FieldSizeZ 20000 gives
                // -10000 + 2 * 20000 / 4 = 0.
                lower = -_fieldCorrection.FieldSizeZ / 2 + index * _fieldCorrection.FieldSizeZ / (_fieldCorrection.Layers - 1);
            }
            double factor = _fieldCorrection!.GetApproximateConversionFactorZ(lower);
            _conversionFactor = 1 / factor;
            OnConversionChanged(null, null);
        }

        private void OnConversionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            (Resources["LtmConverter"] as ScaleConverter)!.Scale = (cbiFocus.IsSelected ? _conversionFactor : _lensTravel / 1048575) * 0.001; //has mm as unit
            // Raising a DeltaZ change makes bindings on DeltaZ evaluate again with the new scale.
            OnPropertyChanged(nameof(DeltaZ));
        }
        #endregion /* ViewBoxModel */

        #region MVVM Implementation

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName supplies the calling property's name when none is passed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName!));
        }
        #endregion /* MVVM Implementation */
    }

}
