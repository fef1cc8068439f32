// Plain stand-in for Telerik UI for WPF (not served by a registry): buttons, a multi-selection tree
// view, the visual tree helpers, the Fluent palette, and namespaces that files name but take nothing from.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.ChartView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Docking")]
[assembly: XmlnsPrefix("http://schemas.telerik.com/2008/xaml/presentation", "telerik")]

namespace Telerik.Windows.Controls
{
    public class RadButton : Button
    {
    }

    public class RadToggleButton : ToggleButton
    {
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>Every visual descendant of type T, depth first.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match) yield return match;
                foreach (var descendant in child.ChildrenOfType<T>()) yield return descendant;
            }
        }

        /// <summary>The nearest ancestor of type T, following logical parents, else visual ones (popups included).</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = LogicalTreeHelper.GetParent(element) ?? (element is Visual ? VisualTreeHelper.GetParent(element) : null);
            while (parent != null && !(parent is T))
                parent = LogicalTreeHelper.GetParent(parent) ?? (parent is Visual ? VisualTreeHelper.GetParent(parent) : null);
            return parent as T;
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;
    }

    /// <summary>
    /// A tree view whose SelectedItems follows the clicked item; PreviewSelectionChanged and
    /// SelectionChanged report what was added and removed.
    /// </summary>
    public class RadTreeView : TreeView
    {
        public static readonly RoutedEvent PreviewSelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "PreviewSelectionChanged", RoutingStrategy.Tunnel, typeof(SelectionChangedEventHandler), typeof(RadTreeView));

        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));

        public event SelectionChangedEventHandler PreviewSelectionChanged
        {
            add => AddHandler(PreviewSelectionChangedEvent, value);
            remove => RemoveHandler(PreviewSelectionChangedEvent, value);
        }

        public event SelectionChangedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        protected override DependencyObject GetContainerForItemOverride() => new RadTreeViewItem();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadTreeViewItem;

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            // SelectedItems never holds more than the one newly selected item, because each change
            // removes every other entry. Telerik's tree view can keep several selected through its
            // SelectionMode.
            var removed = SelectedItems.Where(x => x != e.NewValue).ToList();
            var added = e.NewValue == null || SelectedItems.Contains(e.NewValue) ? new List<object>() : new List<object> { e.NewValue };
            // The preview is raised before the change, but its Handled flag is never read. So it
            // cannot cancel the selection as it can in Telerik.
            RaiseEvent(new SelectionChangedEventArgs(PreviewSelectionChangedEvent, removed, added));
            foreach (var item in removed) SelectedItems.Remove(item);
            foreach (var item in added) SelectedItems.Add(item);
            RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, removed, added));
        }

        /// <summary>Expands the top-level item named by the path's first segment and scrolls it into view.</summary>
        public void BringPathIntoView(string path, Point offset)
        {
            // Only top-level items are matched, against the first segment, by header text or the
            // item's ToString. Deeper segments and the offset go unused, whereas Telerik's method
            // follows the path through every level.
            UpdateLayout();
            var first = path?.Split('\\').FirstOrDefault();
            foreach (var item in Items)
                if (ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container && (container.Header?.ToString() == first || item.ToString() == first))
                {
                    container.IsExpanded = true;
                    container.BringIntoView();
                    return;
                }
        }
    }

    public enum TabControlDropDownDisplayMode
    {
        Collapsed,
        Visible,
        WhenNeeded,
    }

    /// <summary>The accent colours of the Fluent theme; the stand-in draws no theme and only keeps them.</summary>
    public class FluentPalette
    {
        public static FluentPalette Palette { get; } = new FluentPalette();

        public Color AccentColor { get; set; }

        public Color AccentMouseOverColor { get; set; }

        public Color AccentPressedColor { get; set; }

        public Color AccentFocusedColor { get; set; }
    }
}

namespace Telerik.Windows
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Charting
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Controls.Carousel
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Controls.Diagrams
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Controls.JumpList
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Controls.Navigation
{
    internal static class NamespaceMarker { }
}
