/*
 * Code-behind for a XAML resource dictionary; its constructor only loads the markup through
 * InitializeComponent.
 */
using System.Windows;

namespace OBNELIN.Marker.Common.GUI
{
    public partial class ObrotorConverterResourceDictionary: ResourceDictionary
    {
        public ObrotorConverterResourceDictionary()
        {
            InitializeComponent();
        }
    }
}
