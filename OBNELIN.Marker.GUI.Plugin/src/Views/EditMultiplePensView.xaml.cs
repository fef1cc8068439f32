using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Edits one pen for several pens.</summary>
    public partial class EditMultiplePensView : UserControl
    {
        public EditMultiplePensView()
        {
            InitializeComponent();
        }

        /// <summary>Shown inside a job element's settings instead of as a dialog of its own.</summary>
        public bool IsWrapped { get; set; }
    }
}
