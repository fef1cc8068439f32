/*
 * Code-behind for the undo and redo confirmation view; its constructor only loads the XAML-defined
 * layout.
 */
using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Confirms an undo or redo.</summary>
    public partial class UndoRedoConfirmationView : UserControl
    {
        public UndoRedoConfirmationView()
        {
            InitializeComponent();
        }
    }
}
