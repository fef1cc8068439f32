/*
 * Import dialog that collects a file path, the target correction type, a maximum angle and a
 * maximum lens travel. The path can be typed or picked through the Browse button, and FileName
 * notifies so the picked path shows up in the bound field. OK closes only when a path is present;
 * otherwise the dialog stays open.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Asks for the file to import, the correction type it becomes and the scan angle and lens travel
/// that the imported data needs.
/// </summary>
public partial class ImportDialog : INotifyPropertyChanged
{
    private string _fileName;

    public ImportDialog(string filePath)
    {
        // Writes the backing field without notifying, because the bindings that
        // InitializeComponent creates afterwards read the initial value anyway.
        _fileName = filePath;
        DataContext = this;
        InitializeComponent();
    }

    /// <summary>
    /// The correction types the user may pick; CorType starts at Standard, the first entry.
    /// </summary>
    public CorrectionType[] CorrectionTypes { get; } =
    {
        CorrectionType.Standard, CorrectionType.SpIce3, CorrectionType.Hs16, CorrectionType.Hs20, CorrectionType.Power,
        CorrectionType.Rtc4, CorrectionType.Rtc5, CorrectionType.XmlUtah, CorrectionType.XmlScaps
    };

    public string FileName
    {
        get => _fileName;
        set
        {
            _fileName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
        }
    }

    public CorrectionType CorType { get; set; } = CorrectionType.Standard;
    public double MaxAngle { get; set; }
    public double MaxLensTravel { get; set; } = 11000;

    public event PropertyChangedEventHandler PropertyChanged;

    private void btBrowse_Click(object sender, RoutedEventArgs e)
    {
        // The picker opens on the current path, with null passed as an empty string, and uses this
        // window's title.
        var dlg = new OpenFileDialog { Title = Title, FileName = FileName ?? string.Empty, Filter = "All Files|*.*" };
        // ShowDialog returns bool?, so only an explicit true (not cancel and not null) takes the
        // chosen path.
        if (dlg.ShowDialog(this) == true)
            FileName = dlg.FileName;
    }

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        // A null or empty path keeps the dialog open without setting DialogResult.
        if (string.IsNullOrEmpty(FileName))
            return;
        DialogResult = true;
        Close();
    }
}
