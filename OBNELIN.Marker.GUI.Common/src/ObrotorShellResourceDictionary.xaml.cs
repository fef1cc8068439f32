/*
 * Code-behind for a second XAML resource dictionary whose constructor only loads its markup.
 */
using System.Windows;

namespace OBNELIN.Marker.GUI.Common
{
    public partial class ObrotorShellResourceDictionary : ResourceDictionary
    {
        public ObrotorShellResourceDictionary()
        {
            InitializeComponent();
        }
    }
}
