/*
 * Code-behind for the toolbar. It supplies two tooltip texts, registers types for QuickConverter
 * expressions, hands itself to the view model's dialog service as caller, and can resize the
 * toolbar's pack icons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MahApps.Metro.IconPacks;
using QuickConverter;
using OBNELIN.Marker.GUI.Common.Properties;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Interaction logic for ToolbarView.xaml
    /// </summary>
    public partial class ToolbarView
    {
        /// <summary>
        /// Trailing dots are trimmed from the finder text before the mode name is appended, so
        /// "Finder..." becomes "Finder: " followed by the label.
        /// </summary>
        public string ToolTipParameterFinderPen => $"{GUIResources.DesignParameterFinder.Trim('.')}: {GUIResources.Pen}";

        public string ToolTipParameterFinderMotf => $"{GUIResources.DesignParameterFinder.Trim('.')}: {GUIResources.Motf}";

        private int _iconSize = 16;

        public ToolbarView()
        {
            // Registered before InitializeComponent so that the QuickConverter expressions in the
            // XAML can resolve these types and extension methods.
            EquationTokenizer.AddNamespace(typeof(object));
            EquationTokenizer.AddNamespace(typeof(Visibility));
            EquationTokenizer.AddExtensionMethods(typeof(System.Linq.Enumerable));

            DataContextChanged += OnDataContextChanged;
            InitializeComponent();

            // Icons are resized only if a data context set during InitializeComponent changed the
            // size from 16. A later data context change updates _iconSize but not icons already
            // built.
            if (_iconSize != 16)
            {
                foreach (ToolBar toolBar in toolbarTray.ToolBars)
                {
                    foreach (object item in toolBar.Items)
                    {
                        if (item is ButtonBase button && button.Content is PackIconBase packIconElement)
                        {
                            ApplyIconSize(packIconElement);
                        }
                        else if (item is PackIconBase packIcon)
                        {
                            ApplyIconSize(packIcon);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assumes the data context is a ToolbarViewModel; any other context, including null, makes
        /// this handler throw.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ((ToolbarViewModel)DataContext).DialogService.Caller = this;
            _iconSize = ((ToolbarViewModel)DataContext).IconSize;
        }

        private void ApplyIconSize(PackIconBase icon)
        {
            icon.Width = _iconSize;
            icon.Height = _iconSize;
        }
    }
}
