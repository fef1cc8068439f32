/*
 * Code-behind for the template manager view; it only loads its XAML.
 */
using OBNELIN.Shared.GUI;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class TemplateManagerView : BaseBindableView
    {
        public TemplateManagerView()
        {
            InitializeComponent();
        }
    }
}
