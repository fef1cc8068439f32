/*
 * Dialog holding a FocusShifterParameter instance that bindings edit directly, plus the layer
 * counts offered for it. The caller reads the parameter after OK sets DialogResult to true.
 */
using System.Linq;
using System.Windows;
using OBNELIN.Marker.Corrections;
using OBNELIN.SPICE3;

namespace MultiPointEditor.Common.Dialogs;

/// <summary>
/// The focus shifter parameters from which the 3D correction is built.
/// </summary>
public partial class GenerateFocusShifterFcDialog
{
    public GenerateFocusShifterFcDialog()
    {
        DataContext = this;
        InitializeComponent();
    }

    public FocusShifterParameter FocusShifterParameter { get; } = new();

    /// <summary>
    /// The range starts at L2, so at least two layers are offered; all values up to L257 are
    /// included.
    /// </summary>
    public LAYERS[] LayerValues { get; } = Enum.GetValues(typeof(LAYERS)).Cast<LAYERS>().Where(x => x >= LAYERS.L2 && x <= LAYERS.L257).Distinct().ToArray();

    private void btOk_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
