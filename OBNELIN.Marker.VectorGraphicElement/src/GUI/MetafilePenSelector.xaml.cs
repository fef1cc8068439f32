/*
 * A pen combo box for metafile commands. Setting PenNumberResolutionMap rebuilds the sorted Pens
 * list. PenNumber, where null means the default pen, drives SelectedPen. Choices the user makes
 * while the combo has focus are written back to PenNumber, and the focus flag separates these from
 * programmatic changes. Weight turns bold to show an explicitly chosen, non-default pen.
 */
using OBNELIN.Marker.Common;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Interaction logic for MetafilePenSelector.xaml
    /// </summary>
    public partial class MetafilePenSelector : BaseMetafileCommandView
    {
        /// <summary>
        /// The pen the combo shows, which stays a number even when PenNumber is null.
        /// </summary>
        private int _selectedPen;

        // With boolean indicating, if the pen is defined
        public IDictionary<int, (bool DefinedInLucia, MarkerPen Pen)>? PenNumberResolutionMap { get => (IDictionary<int, (bool DefinedInLucia, MarkerPen Pen)>?)GetValue(PenNumberResolutionMapProperty); set => SetValue(PenNumberResolutionMapProperty, value); }
        /// <summary>
        /// Each entry holds the pen number, whether it is defined, its color and its display label.
        /// </summary>
        public ObservableCollection<Tuple<int, bool, Color, string>> Pens { get; } = new();

        public int DefaultPenNumber
        {
            get => (int)GetValue(DefaultPenNumberProperty);
            set => SetValue(DefaultPenNumberProperty, value);
        }

        public int? PenNumber
        {
            get => (int?)GetValue(PenNumberProperty);
            set => SetValue(PenNumberProperty, value);
        }

        public bool IsNullable
        {
            get => (bool)GetValue(IsNullableProperty);
            set => SetValue(IsNullableProperty, value);
        }

        private bool _comboBoxFocused;

        public int SelectedPen
        {
            get => _selectedPen;
            set
            {
                SetProperty(ref _selectedPen, value);
                // While focused, a change comes from the user, so it is stored as an explicit
                // PenNumber and shown bold. A programmatic change is bold only when it differs
                // from the default.
                if (_comboBoxFocused)
                {
                    PenNumber = value;
                    SetFontWeight(true);
                }
                else
                    SetFontWeight(value != DefaultPenNumber);
            }
        }

        private System.Windows.FontWeight _weight;
        public System.Windows.FontWeight Weight { get => _weight; set => SetProperty(ref _weight, value); }

        public MetafilePenSelector()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty PenNumberResolutionMapProperty =
            DependencyProperty.Register("PenNumberResolutionMap", typeof(IDictionary<int, (bool DefinedInLucia, MarkerPen Pen)>), typeof(MetafilePenSelector), new PropertyMetadata(new PropertyChangedCallback((s, e) =>
            {
                MetafilePenSelector penSelector = (MetafilePenSelector)s;
                // The list is rebuilt from scratch. A null map leaves it empty.
                penSelector.Pens.Clear();
                IDictionary<int, (bool DefinedInLucia, MarkerPen Pen)>? value = (IDictionary<int, (bool DefinedInLucia, MarkerPen Pen)>?)e.NewValue;
                if (value == null)
                    return;
                foreach (var x in value.Keys.OrderBy(x => x))
                {
                    MarkerPen markerPen = new MarkerPen().CopyFrom(value[x].Pen);

                    // A missing color shows as transparent. The label is "5" for an unnamed pen 5,
                    // or "5 - Name" for a named one.
                    penSelector.Pens.Add(new Tuple<int, bool, Color, string>(x, value[x].DefinedInLucia, markerPen.Color ?? Colors.Transparent, string.IsNullOrWhiteSpace(markerPen.Name) ? x.ToString() : $"{x} - {markerPen.Name}"));
                }
            }))
        );

        public static DependencyProperty IsNullableProperty =
            DependencyProperty.Register("IsNullable", typeof(bool), typeof(MetafilePenSelector), new PropertyMetadata(false));

        public static DependencyProperty DefaultPenNumberProperty =
            DependencyProperty.Register("DefaultPenNumber", typeof(int), typeof(MetafilePenSelector), new PropertyMetadata(new PropertyChangedCallback((s, e) =>
            {
                MetafilePenSelector penSelector = (MetafilePenSelector)s;
                // For non-nullable combo (ie. PenNumberProperty has no value) also the SelectedPen needs to be changed
                if(penSelector.PenNumber == null)
                    penSelector.SelectedPen = (int)e.NewValue;
            })));

        public static DependencyProperty PenNumberProperty =
    DependencyProperty.Register("PenNumber", typeof(int?), typeof(MetafilePenSelector), new PropertyMetadata(new PropertyChangedCallback((s, e) =>
    {
        MetafilePenSelector penSelector = (MetafilePenSelector)s;
        int? value = (int?)e.NewValue;
        // A null PenNumber shows the default. For example, null with default 2 selects 2. The
        // owning command is then told that it changed.
        penSelector.SelectedPen = value ?? penSelector.DefaultPenNumber;
        penSelector.InvokeCommandChanged();
    })));

        private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _comboBoxFocused = true;
        }

        private void ComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            _comboBoxFocused = false;
        }

        private void SetFontWeight(bool bold)
        {
            // A non-nullable selector is always bold. A nullable one is bold only when asked.
            Weight = IsNullable && !bold ? FontWeights.Normal : FontWeights.Bold;
        }

        private void Reset(object sender, RoutedEventArgs e)
        {
            // The focus flag is cleared first, so the SelectedPen assignment below does not write
            // PenNumber back. A nullable selector then returns to null (follow the default); a
            // non-nullable one stores the default explicitly.
            _comboBoxFocused = false;
            SelectedPen = DefaultPenNumber;
            PenNumber = IsNullable ? null : DefaultPenNumber;
            SetFontWeight(false);
        }
    }
}
