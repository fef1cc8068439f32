using System.Windows;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// A new power correction over the field: two channels, every grid point at the same factor.
/// </summary>
public partial class GeneratePcDialog
{
    public GeneratePcDialog(FieldParameter fieldParameter)
    {
        FieldSizeX = fieldParameter.FieldSizeX;
        FieldSizeY = fieldParameter.FieldSizeY;
        DataContext = this;
        InitializeComponent();
    }

    public double FieldSizeX { get; set; }
    public double FieldSizeY { get; set; }
    public int Rows { get; set; } = 9;
    public int Columns { get; set; } = 9;
    public double Factor { get; set; } = 1;

    /// <summary>
    /// The generated power correction, set when OK was pressed
    /// </summary>
    public FieldCorrection FieldCorr { get; private set; }

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        var fc = new FieldCorrection(CorrectionType.Power);
        fc.Create(Rows, Columns, 1, 1, 2);
        fc.FieldSizeX = FieldSizeX;
        fc.FieldSizeY = FieldSizeY;
        for (int channel = 0; channel < 2; channel++)
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                    fc[channel, row, column] = Factor;
        FieldCorr = fc;
        DialogResult = true;
        Close();
    }
}
