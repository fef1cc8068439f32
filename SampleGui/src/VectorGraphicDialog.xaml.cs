/*
 * Edits placement, scale and source file of a vector graphic job element, binding controls to its
 * properties through DataContext. Browse picks a file, filtered by the selected source kind, into
 * the path box; OK reads that kind back and closes with a true result.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SampleGui
{
    /// <summary>
    /// Interaction logic for VectorGraphicDialog.xaml
    /// </summary>
    public partial class VectorGraphicDialog : Window
    {
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double ScaleTo { get; set; }
        public double Rotation { get; set; }
        public string Path { get; set; }
        public string JobElementName { get; set; }

        /// <summary>
        /// Combo positions are cast straight to this enum, so item order must match: index 0 is
        /// VectorGraphic, 1 is Log.
        /// </summary>
        public enum VgSource { VectorGraphic, Log }

        public VgSource Type { get; set; }

        public VectorGraphicDialog(string name, string path, double scaleTo)
        {
            InitializeComponent();
            Path = path;
            JobElementName = name;
            ScaleTo = scaleTo;
            Type = VgSource.Log;

            DataContext = this;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Type = (VgSource)cmbType.SelectedIndex;
            DialogResult = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            // With no selection (index -1), neither case matches and the picker keeps its default
            // title and filter.
            switch((VgSource)cmbType.SelectedIndex)
            {
                case VgSource.VectorGraphic:
                    dlg.Title = "Import Vector Graphic";
                    dlg.Filter = "VG Files|*.dxf; *.dwg; *.cgm; *.hpgl; *.plt; *.stl; *.gbr; *.emf; *.wmf; *svg|All Files|*.*";
                    break;

                case VgSource.Log:
                    dlg.Title = "Import SP-ICE-3 Log";
                    dlg.Filter = "Log Files|*.log; *.txt|All Files|*.*";
                    break;
            }

                        
            // Starts the picker in the folder of the current Path, with a relative path resolved
            // against the working directory.
            dlg.InitialDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));

            // Cancelling leaves the path box unchanged.
            if (!dlg.ShowDialog().Value)
            {
                return;
            }          

            tbPath.Text = dlg.FileName;
        }
    }
}
