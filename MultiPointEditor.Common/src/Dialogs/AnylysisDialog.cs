/*
 * Shows minimum and maximum values per axis and rescales them when the unit selection changes. The
 * constructor keeps the raw arrays, seeds bindable copies and builds axis labels from X, Y, Z plus
 * up to three optional extras, then binds the window to itself. The selection handler rebuilds
 * both bound collections from the untouched raw arrays, so switching units never compounds earlier
 * conversions.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Shared;

namespace MultiPointEditor.Common.Dialogs;

public partial class AnylysisDialog
{
    private readonly string[] _axes = ["X", "Y", "Z"];
    private readonly double[] _minValues;
    private readonly double[] _maxValues;

    public AnylysisDialog(double[] minValues, double[] maxValues, bool hasZoom, bool hasSensor, bool hasAux)
    {
        _minValues = minValues;
        _maxValues = maxValues;

        MinValues = new(minValues);
        MaxValues = new(maxValues);
        AxesLabel = new(_axes);
        if (hasZoom)
        {
            AxesLabel.Add("ZoomZ");
        }

        if (hasSensor)
        {
            AxesLabel.Add("SensorZ");
        }

        if (hasAux)
        {
            AxesLabel.Add("AuxZ");
        }

        InitializeComponent();
        DataContext = this;
    }

    public ObservableCollection<double> MinValues { get; }
    public ObservableCollection<double> MaxValues { get; }
    public ObservableCollection<string> AxesLabel { get; }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void cmbUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run while the window is still loading, before these named items exist,
        // so it returns early then.
        if (cbiBit20 == null || cbiPercent == null || cbiMargin == null)
        {
            return;
        }

        // Percent and margin divide by 10485.75, the bit-20 unit leaves values unchanged, and any
        // other unit divides by 16; for example, a raw 1048575 shows as 100 in percent.
        double scale = cbiPercent.IsSelected || cbiMargin.IsSelected ? 10485.75 : cbiBit20.IsSelected ? 1 : 16;
        // The collections are cleared and refilled instead of replaced, because the getter-only
        // properties are what the view is bound to.
        MinValues.Clear();
        MaxValues.Clear();
        // In margin mode each value becomes its distance from a fixed bound, so a raw 104857.5
        // shows as -60 and the same value as a maximum shows as 40.
        MinValues.AddRange(_minValues.Select(x => cbiMargin.IsSelected ? -50 - x / scale : x / scale));
        MaxValues.AddRange(_maxValues.Select(x => cbiMargin.IsSelected ? 50 - x / scale : x / scale));
    }
}
