/*
 * Dialog exposing a FieldParameter object and a flag for whether its field size may be edited.
 * Both properties raise PropertyChanged when replaced, so the bindings set up by
 * InitializeComponent refresh. The caller sets them, shows the dialog and reads FieldParameter
 * after OK sets DialogResult to true.
 */
using System.ComponentModel;
using System.Windows;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// Edits a copy of the field parameters; the field size only where the correction type allows it.
/// </summary>
public partial class FieldParameterDialog : INotifyPropertyChanged
{
    private FieldParameter _fieldParameter;
    /// <summary>
    /// Defaults to true, so the field size stays editable unless the caller clears the flag.
    /// </summary>
    private bool _canEditFieldSize = true;

    public FieldParameterDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    public FieldParameter FieldParameter
    {
        get => _fieldParameter;
        set
        {
            // Only replacing the whole object is announced; edits to members of the same instance
            // raise nothing here.
            _fieldParameter = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FieldParameter)));
        }
    }

    public bool CanEditFieldSize
    {
        get => _canEditFieldSize;
        set
        {
            _canEditFieldSize = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanEditFieldSize)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
