/*
 * Lets the user pick a layer from a list that counts down from the highest index to zero, then
 * maps the chosen list position back to a layer number.
 */
using System.Windows;

namespace MultiPointEditor.Common.Dialogs;

public partial class ConvertTo2DDialog
{
    private readonly int _layers;

    public ConvertTo2DDialog(int layers)
    {
        DataContext = this;
        InitializeComponent();
        var z = layers;
        while (--z >= 0)
        {
            cmbLayers.Items.Add(z.ToString());
        }

        _layers = layers;
    }

    /// <summary>
    /// The list is filled in reverse, so with 4 layers it reads 3, 2, 1, 0 and index 1 maps to 4 -
    /// 1 - 1 = 2.
    /// </summary>
    public int SelectedLayer => _layers - SelectedIndex - 1;
    public int SelectedIndex { get; set; }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
