using OBNELIN.Marker.VectorGraphicElement.Barcode;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SampleGui
{
    /// <summary>
    /// Interaction logic for BarcodeDialog.xaml
    /// </summary>
    public partial class BarcodeDialog : Window
    {
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double Rotation { get; set; }
        public string Data { get; set; }
        public double BarcodeWidth { get; set; }
        public double BarcodeHeight { get; set; }
        public BarcodeType Type { get; set; }
        public string JobElementName { get; set; }

        public BarcodeDialog(string name, string data, BarcodeType type , double width, double height)
        {
            InitializeComponent();
            JobElementName = name;
            Data = data;
            Type = type;
            BarcodeWidth = width;
            BarcodeHeight = height;

            // Items are sorted by name, so a combo index does not match the enum value. The value
            // is kept in Tag and read back on OK. Aliased names share a value and are listed once.
            foreach (var val in Enum.GetValues(typeof(BarcodeType)).OfType<BarcodeType>().Distinct().OrderBy(e => e.ToString()))
            {
                var cbi = new ComboBoxItem();
                cbi.Content = val.ToString();
                cbi.Tag = (int)val;
                cmbType.Items.Add(cbi);

                if (val == type)
                {
                    cbi.IsSelected = true;
                }
            }

            // Set last so the bindings read the values assigned above. These properties raise no
            // change notification, so later assignments would not reach the controls.
            DataContext = this;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Requires a selected item. One is preselected only when the passed type is among the
            // enum values.
            Type = (BarcodeType)((ComboBoxItem)cmbType.SelectedItem).Tag;
            DialogResult = true;
        }
    }
}
