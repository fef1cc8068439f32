/*
 * Dialog holding one X and one Y scale factor, which the user either types directly or derives
 * from a measured size as ScaleFactor = ExpectedSize / MeasuredSize. Only the two factors are
 * stored, and the measured sizes are computed from them on every read. Each factor setter notifies
 * both the factor and its measured size, so bindings to either value refresh together. OK sets
 * DialogResult to true and closes.
 */
using System.ComponentModel;
using System.Windows;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Scale factors for X and Y: typed in, or given by a measured size as expected / measured.
/// </summary>
public partial class ApplyScaleWindow : INotifyPropertyChanged
{
    private double _scaleFactorX, _scaleFactorY;

    public ApplyScaleWindow()
    {
        // The DataContext is set before InitializeComponent, so the bindings resolve against this
        // window when they are created.
        DataContext = this;
        InitializeComponent();
    }

    public double ExpectedSizeX { get; set; }
    public double ExpectedSizeY { get; set; }

    public double MeasuredSizeX
    {
        // With ExpectedSizeX 100 and ScaleFactorX 0.8, this reads 125; writing 125 sets the factor
        // back to 100 / 125 = 0.8.
        get => ExpectedSizeX / ScaleFactorX;
        set => ScaleFactorX = ExpectedSizeX / value;
    }

    public double MeasuredSizeY
    {
        get => ExpectedSizeY / ScaleFactorY;
        set => ScaleFactorY = ExpectedSizeY / value;
    }

    public double ScaleFactorX
    {
        get => _scaleFactorX;
        set { _scaleFactorX = value; OnPropertyChanged(nameof(ScaleFactorX)); OnPropertyChanged(nameof(MeasuredSizeX)); }
    }

    public double ScaleFactorY
    {
        get => _scaleFactorY;
        set { _scaleFactorY = value; OnPropertyChanged(nameof(ScaleFactorY)); OnPropertyChanged(nameof(MeasuredSizeY)); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
