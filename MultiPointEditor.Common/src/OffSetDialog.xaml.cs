/*
 * Collects X, Y, two Z, camera and auxiliary offsets plus a unit choice, with optional rows hidden
 * by the constructor flags. PreviewTextInput filters typed characters through IsTextAllowed, and
 * btOk_Click parses every box before setting the unit properties and closing with DialogResult
 * true.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace MultiPointEditor.Common
{
    using Controls;

    public partial class OffSetDialog : MetroDialog
    {
        /// <summary>
        /// Set only in btOk_Click, so they keep their defaults until OK is pressed.
        /// </summary>
        public double XOffset { get; private set; }
        public double YOffset { get; private set; }
        public double Z1Offset { get; private set; }
        public double Z2Offset { get; private set; }
        public double ZCameraOffset { get; private set; }
        public double ZMiscOffset { get; private set; }
        public bool UnitMm { get; private set; }
        public double BitScale { get; private set; }

        public OffSetDialog(bool showZ2, bool showCamera, bool showMisc)
        {
            InitializeComponent();

            // Hidden boxes keep their "0" text, so btOk_Click reads 0 for them.
            lblZ2Offset.Visibility = tbZ2Offset.Visibility = showZ2 ? Visibility.Visible : Visibility.Collapsed;
            lblCameraOffset.Visibility = tbCameraOffset.Visibility = showCamera ? Visibility.Visible : Visibility.Collapsed;
            lblAuxiliaryOffset.Visibility = tbMiscOffset.Visibility = showMisc ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Allows digits, '.', ',' and '-' anywhere; their placement is not checked, so parsing can
        /// still fail.
        /// </summary>
        static bool IsTextAllowed(string text)
        {
            Regex regex = new("[^0-9.,-]+"); // regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the typed text before it reaches the box.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void btOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Parsing uses the current culture, so whether '.' or ',' is the decimal separator
                // depends on it; empty text throws FormatException too.
                XOffset = Convert.ToDouble(tbXOffset.Text);
                YOffset = Convert.ToDouble(tbYOffset.Text);
                Z1Offset = Convert.ToDouble(tbZ1Offset.Text);
                Z2Offset = Convert.ToDouble(tbZ2Offset.Text);
                ZCameraOffset = Convert.ToDouble(tbCameraOffset.Text);
                ZMiscOffset = Convert.ToDouble(tbMiscOffset.Text);
            }
            catch (FormatException)
            {
                // No message is shown and the dialog stays open; offsets parsed before the failing
                // box keep their new values.
                return;
            }
            // Read only after every offset parses, so a failed parse leaves the unit and scale
            // unchanged.
            UnitMm = cbiMm.IsSelected;
            // mm also yields 16, so callers check UnitMm before using BitScale.
            BitScale = cbiPercent.IsSelected ? 10485.75 : cbiBit20.IsSelected ? 1 : 16;
            DialogResult = true;
            Close();
        }
    }
}
