/*
 * Dialog collecting the optical parameters and a file name for a field correction that the caller
 * generates after OK. The three field-size properties give bindings direct access to single
 * components of OpticalParameter.FieldSize. LayerValues supplies the layer choices.
 */
using System.Linq;
using System.Windows;
using OBNELIN.SPICE3;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Optical parameters from which a field correction is calculated, and the name it gets.
/// </summary>
public partial class GenerateFcDialog
{
    public GenerateFcDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    public OpticalParameters OpticalParameter { get; } = new();

    public string Filename { get; set; }

    /// <summary>
    /// Takes every LAYERS value from L1 through L257 inclusive. Distinct drops repeats that
    /// Enum.GetValues yields when several names share one value.
    /// </summary>
    public LAYERS[] LayerValues { get; } = Enum.GetValues(typeof(LAYERS)).Cast<LAYERS>().Where(x => x >= LAYERS.L1 && x <= LAYERS.L257).Distinct().ToArray();

    public double FieldSizeX
    {
        get => OpticalParameter.FieldSize.X;
        // Reads the whole FieldSize, changes one component and assigns it back through the setter
        // instead of changing the component in place.
        set { var size = OpticalParameter.FieldSize; size.X = value; OpticalParameter.FieldSize = size; }
    }

    public double FieldSizeY
    {
        get => OpticalParameter.FieldSize.Y;
        set { var size = OpticalParameter.FieldSize; size.Y = value; OpticalParameter.FieldSize = size; }
    }

    public double FieldSizeZ
    {
        get => OpticalParameter.FieldSize.Z;
        set { var size = OpticalParameter.FieldSize; size.Z = value; OpticalParameter.FieldSize = size; }
    }

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
