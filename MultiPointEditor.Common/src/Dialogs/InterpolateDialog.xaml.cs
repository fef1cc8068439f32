using System.Windows;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Resamples a copy of the correction onto a grid of other dimensions; the original stays as it
/// is until the caller takes <see cref="FieldCorrection"/>.
/// </summary>
public partial class InterpolateDialog
{
    private readonly FieldCorrection _source;

    public InterpolateDialog(FieldCorrection fieldCorrection)
    {
        _source = fieldCorrection;
        Rows = fieldCorrection.Rows;
        Columns = fieldCorrection.Columns;
        Layers = fieldCorrection.Layers;
        Magnifications = fieldCorrection.Magnifications;
        DataContext = this;
        InitializeComponent();
    }

    public int Rows { get; set; }
    public int Columns { get; set; }
    public int Layers { get; set; }
    public int Magnifications { get; set; }

    /// <summary>
    /// The resampled correction, set when OK was pressed
    /// </summary>
    public FieldCorrection FieldCorrection { get; private set; }

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        var result = FieldCorrection.Create(_source);
        result.Interpolate(Rows, Columns, Layers, Magnifications);
        FieldCorrection = result;
        DialogResult = true;
        Close();
    }
}
