/*
 * Dialog asking for a measurement table file and whether the current table is kept. The path is
 * typed or browsed, and FileName notifies so the browsed path reaches the bound field. OK closes
 * with DialogResult true only when a path is given.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Asks for the measurement table file and whether the current table is kept.
/// </summary>
public partial class LoadTableDialog : INotifyPropertyChanged
{
    private string _fileName;

    public LoadTableDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    public string FileName
    {
        get => _fileName;
        set
        {
            _fileName = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
        }
    }

    public bool KeepTable { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    private void btBrowse_Click(object sender, RoutedEventArgs e)
    {
        // Lists .mtf and .txt files first, with a second filter entry that shows every file.
        var dlg = new OpenFileDialog { Title = Title, Filter = "Measurement Table Files|*.mtf;*.txt|All Files|*.*" };
        if (dlg.ShowDialog(this) == true)
            FileName = dlg.FileName;
    }

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        // An empty path leaves the dialog open.
        if (string.IsNullOrEmpty(FileName))
            return;
        DialogResult = true;
        Close();
    }
}
