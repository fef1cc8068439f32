// Stand-in for Prism.Regions (Prism is not served by a registry): views registered under a region
// name are resolved from the container, get their view model wired, and are shown by the elements
// that carry that region name.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);
    }

    public class RegionManager : IRegionManager
    {
        private static readonly Dictionary<string, List<Type>> Registrations = new Dictionary<string, List<Type>>();
        private static readonly Dictionary<string, List<WeakReference<DependencyObject>>> Hosts = new Dictionary<string, List<WeakReference<DependencyObject>>>();

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            if (!Registrations.TryGetValue(regionName, out var views))
                Registrations[regionName] = views = new List<Type>();
            views.Add(viewType);
            if (Hosts.TryGetValue(regionName, out var hosts))
                foreach (var host in hosts)
                    if (host.TryGetTarget(out var element))
                        Show(element, viewType);
            return this;
        }

        private static void OnRegionNameChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is string name)) return;
            if (!Hosts.TryGetValue(name, out var hosts))
                Hosts[name] = hosts = new List<WeakReference<DependencyObject>>();
            hosts.Add(new WeakReference<DependencyObject>(element));
            if (Registrations.TryGetValue(name, out var views))
                foreach (var viewType in views)
                    Show(element, viewType);
        }

        private static void Show(DependencyObject host, Type viewType)
        {
            var view = ContainerLocator.Container.Resolve(viewType);
            // As Prism does for region views: a view that brings no DataContext and does not set
            // AutoWireViewModel itself gets the view model the locator names for it.
            if (view is FrameworkElement element && element.DataContext == null && Mvvm.ViewModelLocator.GetAutoWireViewModel(element) == null)
                Mvvm.ViewModelLocator.SetAutoWireViewModel(element, true);
            switch (host)
            {
                case ContentControl contentControl:
                    contentControl.Content = view;
                    break;
                case ItemsControl itemsControl:
                    itemsControl.Items.Add(view);
                    break;
            }
        }
    }
}
