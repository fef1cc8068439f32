/*
 * Shows one checkbox per value of a flags enum and keeps Enumeration in step with the ticks.
 * Setting Enumeration rebuilds the boxes through CreateControls. Ticking a box sets or clears its
 * bit in Enumeration, and _suspendUpdate stops that write from rebuilding the boxes while their
 * event runs.
 */
using OBNELIN.Marker.Assets;
using System;
using System.Resources;
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.Common.GUI
{
    /// <summary>
    /// Interaction logic for EnumFlagsSelector.xaml
    /// </summary>
    public partial class EnumFlagsSelector : UserControl
    {
        public static DependencyProperty EnumerationProperty = DependencyProperty.Register(nameof(Enumeration), typeof(Enum), typeof(EnumFlagsSelector),
            new PropertyMetadata((d, _) =>
            {
                var control = (EnumFlagsSelector)d;
                control.CreateControls();
            })
        );
        public Enum Enumeration { get { return (Enum)GetValue(EnumerationProperty); } set { SetValue(EnumerationProperty, value); } }

        private bool _suspendUpdate;
        /// <summary>
        /// The zero member is left out, since HasFlag with zero is true for every value.
        /// </summary>
        private bool _skip0 = true;

        public EnumFlagsSelector()
        {
            InitializeComponent();
        }

        private void CreateControls()
        {
            if (Enumeration == null || _suspendUpdate)
                return;

            _panel.Children.Clear();

            var type = Enumeration.GetType();
            foreach (var value in Enum.GetValues(type))
            {
                if (_skip0 && (int) value == 0)
                    continue;

                // A box starts ticked when all bits of its value are set in Enumeration.
                var isChecked = Enumeration.HasFlag((Enum) value);

                var resources = new ResourceManager("OBNELIN.Marker.Assets.Enums", typeof(Assets.Enums).Assembly);
                // Labels come from the Enums resources under "<type full name>___<value>", with an
                // escaped \t turned into a tab, and fall back to the member name. Tooltips use the
                // "___ToolTip_" key and stay null when there is no entry.
                var contentString = resources.GetString(string.Format("{0}___{1}", type.FullName, value))?.Replace("\\t", "\t") ?? value.ToString();
                var tooltipString = resources.GetString(string.Format("{0}___ToolTip_{1}", type.FullName, value));
                var checkBox = new CheckBox
                {
                    Content   = contentString,
                    ToolTip   = tooltipString,
                    IsChecked = isChecked,
                    Margin    = new Thickness(0, 0, 15, 0),
                    Tag       = value
                };
                checkBox.Checked += Checkbox_Checked;
                checkBox.Unchecked += Checkbox_Checked;
                _panel.Children.Add(checkBox);
            }

        }

        private void Checkbox_Checked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            var type = Enumeration.GetType();
            var underlyingValue = Convert.ToInt32(Enumeration);

            // Example: Enumeration 0b0101 with the box tagged 4 unticked gives 0b0001.
            if (checkBox.IsChecked == true)
                underlyingValue |= (int) checkBox.Tag;
            else
                underlyingValue &= ~(int) checkBox.Tag;

            _suspendUpdate = true;
            Enumeration = (Enum) Enum.ToObject(type, underlyingValue);
            _suspendUpdate = false;
        }
    }
}
