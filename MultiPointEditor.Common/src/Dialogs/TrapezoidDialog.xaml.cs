using System.ComponentModel;
using System.Windows;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Scale factors of one axis at the near and the far edge of the field: typed in, or given by a
/// measured size as expected / measured. Axis is 0 for X, 1 for Y.
/// </summary>
public partial class TrapezoidDialog : INotifyPropertyChanged
{
    private double _scaleFactorNear, _scaleFactorFar;

    public TrapezoidDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    public int Axis { get; set; }
    public double ExpectedSizeNear { get; set; }
    public double ExpectedSizeFar { get; set; }

    public double MeasuredSizeNear
    {
        get => ExpectedSizeNear / ScaleFactorNear;
        set => ScaleFactorNear = ExpectedSizeNear / value;
    }

    public double MeasuredSizeFar
    {
        get => ExpectedSizeFar / ScaleFactorFar;
        set => ScaleFactorFar = ExpectedSizeFar / value;
    }

    public double ScaleFactorNear
    {
        get => _scaleFactorNear;
        set { _scaleFactorNear = value; OnPropertyChanged(nameof(ScaleFactorNear)); OnPropertyChanged(nameof(MeasuredSizeNear)); }
    }

    public double ScaleFactorFar
    {
        get => _scaleFactorFar;
        set { _scaleFactorFar = value; OnPropertyChanged(nameof(ScaleFactorFar)); OnPropertyChanged(nameof(MeasuredSizeFar)); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
