/*
 * Loads the XAML-declared resources for this dictionary when it is constructed.
 */
using System.Windows;

namespace OBNELIN.Shared.GUI
{
    public partial class MahAppsResourceDictionary : ResourceDictionary
    {
        public MahAppsResourceDictionary()
        {
            InitializeComponent();
        }
    }
}
