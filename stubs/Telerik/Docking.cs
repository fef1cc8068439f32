// Plain stand-in for Telerik's RadDocking (not served by a registry): split containers of pane
// groups (tab controls of panes) beside a document host; panes are found by their serialization
// tag, shown or hidden, and the layout saved and loaded as each tagged pane's hidden state.
// Panes are not dragged, docked or closed by the user here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Telerik.Windows.Controls.Docking;

namespace Telerik.Windows.Controls
{
    public class RadPane : TabItem
    {
        public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(
            nameof(IsHidden), typeof(bool), typeof(RadPane),
            new PropertyMetadata(false, (d, e) => ((RadPane)d).Visibility = (bool)e.NewValue ? Visibility.Collapsed : Visibility.Visible));

        public bool IsHidden
        {
            get => (bool)GetValue(IsHiddenProperty);
            set => SetValue(IsHiddenProperty, value);
        }

        public string Title { get; set; }

        public bool IsDockable { get; set; } = true;

        public bool CanDockInDocumentHost { get; set; } = true;

        public RadPaneGroup PaneGroup => ItemsControl.ItemsControlFromItemContainer(this) as RadPaneGroup ?? Parent as RadPaneGroup;

        public void RemoveFromParent() => PaneGroup?.Items.Remove(this);
    }

    public class RadDocumentPane : RadPane
    {
    }

    public class RadPaneGroup : TabControl
    {
        public TabControlDropDownDisplayMode DropDownDisplayMode { get; set; }

        public IEnumerable<RadPane> EnumeratePanes() => Items.OfType<RadPane>();

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is RadPane pane && this.ParentOfType<RadDocking>() is RadDocking docking)
                docking.ActivePane = pane;
        }
    }

    public class RadSplitContainer : ItemsControl
    {
        /// <summary>
        /// InitialPosition is only stored, and every container is laid out on the left by the
        /// template. Telerik docks a container on the side this value names.
        /// </summary>
        public DockState InitialPosition { get; set; }

        public IEnumerable<RadPane> EnumeratePanes()
        {
            foreach (var item in Items)
            {
                if (item is RadPaneGroup group)
                    foreach (var pane in group.EnumeratePanes()) yield return pane;
                else if (item is RadSplitContainer container)
                    foreach (var pane in container.EnumeratePanes()) yield return pane;
            }
        }
    }

    public class RadDocking : ItemsControl
    {
        public static readonly DependencyProperty SerializationTagProperty = DependencyProperty.RegisterAttached(
            "SerializationTag", typeof(string), typeof(RadDocking), new PropertyMetadata(null));

        public static string GetSerializationTag(DependencyObject obj) => (string)obj.GetValue(SerializationTagProperty);

        public static void SetSerializationTag(DependencyObject obj, string value) => obj.SetValue(SerializationTagProperty, value);

        public static readonly DependencyProperty DocumentHostProperty = DependencyProperty.Register(
            nameof(DocumentHost), typeof(object), typeof(RadDocking), new PropertyMetadata(null));

        private RadPane _activePane;

        public RadDocking()
        {
            // Tool containers on the left, the document host filling the rest.
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var items = new FrameworkElementFactory(typeof(ItemsPresenter));
            items.SetValue(DockPanel.DockProperty, Dock.Left);
            var host = new FrameworkElementFactory(typeof(ContentPresenter));
            host.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(nameof(DocumentHost)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            dock.AppendChild(items);
            dock.AppendChild(host);
            Template = new ControlTemplate(typeof(RadDocking)) { VisualTree = dock };
        }

        public object DocumentHost
        {
            get => GetValue(DocumentHostProperty);
            set => SetValue(DocumentHostProperty, value);
        }

        public event EventHandler<ActivePangeChangedEventArgs> ActivePaneChanged;

        /// <summary>
        /// PreviewClose and PreviewShowCompass are never raised in this stub, since panes are not
        /// closed or dragged here. Telerik raises them before those actions.
        /// </summary>
        public event EventHandler<StateChangeEventArgs> PreviewClose;

        public event EventHandler<PreviewShowCompassEventArgs> PreviewShowCompass;

        public RadPane ActivePane
        {
            get => _activePane;
            set
            {
                if (ReferenceEquals(_activePane, value)) return;
                var old = _activePane;
                _activePane = value;
                if (value?.PaneGroup is RadPaneGroup group) group.SelectedItem = value;
                ActivePaneChanged?.Invoke(this, new ActivePangeChangedEventArgs(old, value));
            }
        }

        /// <summary>Every pane of the tool containers and of the document host.</summary>
        public IEnumerable<RadPane> Panes
        {
            get
            {
                foreach (var item in Items.OfType<object>().Concat(new[] { DocumentHost }))
                {
                    if (item is RadSplitContainer container)
                        foreach (var pane in container.EnumeratePanes()) yield return pane;
                    else if (item is RadPaneGroup group)
                        foreach (var pane in group.EnumeratePanes()) yield return pane;
                }
            }
        }

        /// <summary>Writes each tagged pane with its hidden state.</summary>
        public void SaveLayout(Stream destination)
        {
            // Only tags and hidden states are written, not the sizes, positions and groupings a
            // Telerik layout records. So a later load cannot rebuild a rearranged layout.
            var root = new XElement("RadDocking",
                Panes.Where(p => GetSerializationTag(p) != null)
                     .Select(p => new XElement("RadPane", new XAttribute("SerializationTag", GetSerializationTag(p)), new XAttribute("IsHidden", p.IsHidden))));
            var writer = new StreamWriter(destination);
            writer.Write(root.ToString());
            writer.Flush();
        }

        /// <summary>Applies the saved hidden state to the panes with the same tag; other entries are skipped.</summary>
        public void LoadLayout(Stream source)
        {
            var root = XElement.Load(source);
            var panes = Panes.ToList();
            foreach (var element in root.Elements("RadPane"))
            {
                var pane = panes.FirstOrDefault(p => GetSerializationTag(p) == (string)element.Attribute("SerializationTag"));
                if (pane != null) pane.IsHidden = (bool)element.Attribute("IsHidden");
            }
        }
    }
}

namespace Telerik.Windows.Controls.Docking
{
    public enum DockState
    {
        DockedLeft,
        DockedBottom,
        DockedRight,
        DockedTop,
        FloatingDockable,
        FloatingOnly,
    }

    public class ActivePangeChangedEventArgs : EventArgs
    {
        public ActivePangeChangedEventArgs(RadPane oldPane, RadPane newPane)
        {
            OldPane = oldPane;
            NewPane = newPane;
        }

        public RadPane OldPane { get; }

        public RadPane NewPane { get; }
    }

    public class StateChangeEventArgs : RoutedEventArgs
    {
        public StateChangeEventArgs(IEnumerable<RadPane> panes)
        {
            Panes = panes;
        }

        public IEnumerable<RadPane> Panes { get; }
    }

    public class PreviewShowCompassEventArgs : EventArgs
    {
        public object DraggedElement { get; set; }

        public RadPaneGroup TargetGroup { get; set; }

        public bool Canceled { get; set; }
    }
}
