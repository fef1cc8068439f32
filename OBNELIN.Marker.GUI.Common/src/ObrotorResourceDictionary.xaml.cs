/*
 * Code-behind for a XAML resource dictionary whose constructor only loads its markup.
 */
using System.Windows;

namespace OBNELIN.Marker.GUI.Common
{
    public partial class ObrotorResourceDictionary : ResourceDictionary
    {
        public ObrotorResourceDictionary()
        {
            InitializeComponent();
        }
    }
}
