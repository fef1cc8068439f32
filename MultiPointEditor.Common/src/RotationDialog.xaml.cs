/*
 * Asks for a rotation angle: Angle binds through the dialog's own DataContext, and OK closes it
 * with DialogResult true.
 */
using System.Windows;

namespace MultiPointEditor.Common
{
    using Controls;

    public partial class RotationDialog : MetroDialog
    {
        public double Angle { get; set; }

        public RotationDialog()
        {
            InitializeComponent();

            DataContext = this;
        }

        private void btOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

    }
}
