/*
 * Edits backup and display-unit settings through bindings to its own properties, and confirms with
 * a true dialog result on OK.
 */
using System.Windows;

namespace MultiPointEditor.Common.Dialogs;

public partial class SettingsDialog
{
    public SettingsDialog()
    {
        InitializeComponent();
        DataContext = this;
    }

    public string? BackupPath { get; set; }
    public bool CreateBackup { get; set; }
    public DisplayUnits DisplayUnits { get; set; }

    public int UnitIndex
    {
        // Exposes the enum as a plain integer for index-based binding, which works only if the
        // enum values match the order of the choices.
        get => (int) DisplayUnits;
        set => DisplayUnits = (DisplayUnits) value;
    }

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
