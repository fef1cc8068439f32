/*
 * Sets up the menu bar control. Its constructor registers namespaces and LINQ extension methods
 * with QuickConverter's tokenizer, then subscribes to data context changes before loading the
 * markup, so that each new view model's dialog service gets this control as its caller.
 */
using System.Linq;
using Telerik.Windows.Controls.Navigation;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.IconPacks;
using QuickConverter;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Profile;
using Telerik.Windows.Controls;
using OBNELIN.Marker.Permission;
using OBNELIN.Marker.GUI.Common.Properties;

namespace OBNELIN.Marker.GUI.Main.Views
{
    /// <summary>
    /// Interaction logic for MenubarView.xaml
    /// </summary>
    public partial class MenubarView : UserControl
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public MenubarView()
        {
            // These registrations come before InitializeComponent so that QuickConverter
            // expressions in the markup can resolve these types when they are parsed.
            EquationTokenizer.AddNamespace(typeof(object));
            EquationTokenizer.AddNamespace(typeof(Visibility));
            EquationTokenizer.AddExtensionMethods(typeof(System.Linq.Enumerable));
            EquationTokenizer.AddNamespace(typeof(AuthenticationType));
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        /// <summary>
        /// Assumes the new DataContext is a non-null ToolbarViewModel, because the cast fails
        /// otherwise.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ((ToolbarViewModel)DataContext).DialogService.Caller = this;
        }
    }
}
