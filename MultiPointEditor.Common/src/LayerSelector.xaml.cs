/*
 * Wraps a slider that picks one of several layers or magnification steps and shows a grid of
 * numeric labels, one per slider step. Assigning SelectorConf stores the configuration, decides
 * whether the control is shown, rebuilds the labels through setLabels and sets the colors and
 * caption for the chosen type. Slider changes are passed on as the control's own ValueChanged
 * event. While the thumb is dragged, _DragStarted holds those events back, and DragCompleted
 * raises a single event with the final value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MultiPointEditor.Common
{
    public partial class LayerSelector : UserControl
    {
        #region Public Connections

        /// <summary>
        /// Chooses both the caption and the formula setLabels uses to compute label values.
        /// </summary>
        public enum SelecorType
        {
            Layer,
            Magnification,
        }

        public struct SelectorConfig
        {
            public SelecorType Type;
            public int Layers;
            /// <summary>
            /// Indices in 0..Layers-1 of the layers offered, or null to offer all Layers; each
            /// entry must have a value, because setLabels reads .Value, which throws on null.
            /// </summary>
            public int?[] LayersSelected;
            /// <summary>
            /// For the Layer type, labels start at FieldSizeZ/2 - FieldOffsetZ and step down by
            /// FieldSizeZ/(Layers-1), then are divided by 1000.
            /// </summary>
            public double FieldSizeZ;
            public double FieldOffsetZ;
            /// <summary>
            /// Label value for step 0 in Magnification mode; the value falls linearly to 1 at step
            /// Layers-1.
            /// </summary>
            public double MaxZoom;
        }

                /// <summary>
        /// Value
        /// </summary>
        public double Value
        {
            // The slider value is a step index from 0 to the number of offered layers minus one;
            // setting it raises ValueChanged unless a drag is in progress.
            get { return slLayer.Value; }
            set { slLayer.Value = value; }
        }

        public LayerSelector.SelectorConfig SelectorConf
        {
            set
            {
                _SelectorConfig = value;

                // && binds tighter than ||, so the control is shown only when more than one layer
                // is offered; otherwise it is collapsed and the labels are left as they were.
                if (_SelectorConfig.Layers != 1 && _SelectorConfig.LayersSelected == null || _SelectorConfig.LayersSelected?.Length > 1)
                {
                    setLabels();
                    Visibility = Visibility.Visible;
                }
                else
                    Visibility = Visibility.Collapsed;

                BrushConverter brushConverter = new();

                if (_SelectorConfig.Type == SelecorType.Layer)
                { 
                    Background = (Brush)Application.Current.FindResource("MahApps.Brushes.Accent2");
                    LabelBrush = Brushes.White;
                    lblType.Content = "Layer";
                    lblUnit.Visibility = Visibility.Visible;
                }
                else
                {
                    Background = (Brush)brushConverter.ConvertFromString("#fdf0b4");
                    lblType.Content = "Magn.";
                    lblUnit.Visibility = Visibility.Collapsed;
                }
            }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
        #endregion


        #region Private Members
        private SelectorConfig _SelectorConfig;
        private bool _DragStarted;
        #endregion

        #region Dependencie Property
        /// <summary>
        /// setLabels copies this brush onto each label at the moment it creates that label.
        /// </summary>
        public Brush LabelBrush { get; private set; } = Brushes.Black;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public LayerSelector()
        {
            InitializeComponent();
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Visibility = Visibility.Collapsed;

            // Lets XAML bindings that have no explicit source resolve against this control's own
            // properties.
            DataContext = this;
        }
        #endregion

        #region Private Methods

        private void setLabels()
        {
            int layers = _SelectorConfig.Layers;
            int selectedLayers = _SelectorConfig.LayersSelected != null ? _SelectorConfig.LayersSelected.Length : layers;

            slLayer.Maximum = selectedLayers - 1;
            double startPosition = _SelectorConfig.FieldSizeZ / 2 - _SelectorConfig.FieldOffsetZ;
            double layerPosition = _SelectorConfig.FieldSizeZ / (layers - 1);

            // Clearing both collections first makes each new configuration replace the old labels
            // rather than add to them.
            grdLabels.Children.Clear();
            grdLabels.RowDefinitions.Clear();

            RowDefinition rowDefinition;
            // 3-pixel spacer rows at the top and bottom; labels occupy rows 1 to selectedLayers.
            rowDefinition = new() { Height = new GridLength(3, GridUnitType.Pixel) };
            grdLabels.RowDefinitions.Add(rowDefinition);

            for (int i = 0; i < selectedLayers; i++)
            {
                Label lbl = new()
                {
                };
                Grid.SetRow(lbl, i + 1);
                VerticalAlignment alignment = VerticalAlignment.Center;
                rowDefinition = new() { Height = new GridLength(2, GridUnitType.Star) };
                // The two end labels get shorter 1.3* rows and align outward, so they sit at the
                // edges while middle labels are centred in 2* rows.
                if (i == 0)
                {
                    alignment = VerticalAlignment.Top;
                    rowDefinition.Height = new GridLength(1.3, GridUnitType.Star);
                }
                else if (i == selectedLayers - 1)
                {
                    alignment = VerticalAlignment.Bottom;
                    rowDefinition.Height = new GridLength(1.3, GridUnitType.Star);
                }

                lbl.SetValue(FrameworkElement.VerticalAlignmentProperty, alignment);
                lbl.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
                // Example: Layers=4 and LayersSelected=[1,3] give two labels: i=0 reads index 1
                // (value 3), so mask=0; i=1 reads index 0 (value 1), so mask=2.
                int currentMask = _SelectorConfig.LayersSelected != null ? layers - 1 - _SelectorConfig.LayersSelected[selectedLayers - 1 - i].Value : i;  // For [1,3] the max is 3 but selected layers are from 0.. so we need to invert it

                if (_SelectorConfig.Type == SelecorType.Magnification && _SelectorConfig.LayersSelected != null)
                {
                    currentMask = layers - 1 - _SelectorConfig.LayersSelected[selectedLayers - 1 - i].Value;
                }

                // Example: with Layers=3, FieldSizeZ=2000 and FieldOffsetZ=0, masks 0, 1 and 2
                // give 1.00, 0.00 and -1.00; in Magnification mode with Layers=4 and MaxZoom=4,
                // mask 2 gives 4 - 2*3/3 = 2.00.
                double value = _SelectorConfig.Type == SelecorType.Layer ? (startPosition - currentMask * layerPosition) / 1000.0
                    : _SelectorConfig.MaxZoom - (currentMask * (_SelectorConfig.MaxZoom - 1)) / ((double)layers - 1);

                lbl.Content = value.ToString("F2");
                Thickness t = new(0);
                lbl.Margin = t;
                lbl.Padding = t;
                lbl.Foreground = LabelBrush;

                grdLabels.Children.Add(lbl);
                grdLabels.RowDefinitions.Add(rowDefinition);
            }

            rowDefinition = new() { Height = new GridLength(3, GridUnitType.Pixel) };
            grdLabels.RowDefinitions.Add(rowDefinition);
        }

        /// <summary>
        /// Read mouse wheel to select live mask
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void slLayer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event moves one step whatever the size of Delta; the slider keeps the
            // value within its range.
            if (e.Delta > 0)
                slLayer.Value++;
            if (e.Delta < 0)
                slLayer.Value--;
        }
        private void slLayer_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            _DragStarted = false;
            // The old value is always reported as 0, not the value from before the drag.
            RoutedPropertyChangedEventArgs<double> valueChangedArgs = new(0, slLayer.Value);
            ValueChanged?.Invoke(this, valueChangedArgs);
        }

        private void slLayer_DragStarted(object sender, DragStartedEventArgs e)
        {
            _DragStarted = true;
        }

        private void slLayer_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes made during a drag are dropped here; DragCompleted reports the final value
            // instead.
            if (!_DragStarted)
                ValueChanged?.Invoke(this, e);
        }
        #endregion
    }
}
