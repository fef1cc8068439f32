using System.Windows.Controls;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>Saves a job element as a template.</summary>
    public partial class SaveTemplateView : UserControl
    {
        public SaveTemplateView()
        {
            InitializeComponent();
        }
    }
}
