// Stand-in for Prism.Mvvm's view model location (Prism is not served by a registry): a view that
// sets ViewModelLocator.AutoWireViewModel gets as DataContext the view model that the resolver
// names for its type, created by the factory the bootstrapper sets (the container).
using System;
using System.Windows;

namespace Prism.Mvvm
{
    public static class ViewModelLocationProvider
    {
        private static Func<Type, Type> _defaultViewTypeToViewModelTypeResolver = DefaultResolver;
        private static Func<object, Type, object> _defaultViewModelFactory = (view, type) => Activator.CreateInstance(type);

        public static void SetDefaultViewTypeToViewModelTypeResolver(Func<Type, Type> viewTypeToViewModelTypeResolver)
            => _defaultViewTypeToViewModelTypeResolver = viewTypeToViewModelTypeResolver;

        public static void SetDefaultViewModelFactory(Func<object, Type, object> viewModelFactory)
            => _defaultViewModelFactory = viewModelFactory;

        /// <summary>
        /// Creates the view's view model and hands it to setDataContext; a view without one is left alone.
        /// </summary>
        public static void AutoWireViewModelChanged(object view, Action<object, object> setDataContext)
        {
            var viewModelType = _defaultViewTypeToViewModelTypeResolver(view.GetType());
            if (viewModelType == null) return;
            setDataContext(view, _defaultViewModelFactory(view, viewModelType));
        }

        /// <summary>
        /// Views in a ".Views." namespace find "FooViewModel" for "FooView" (and for "Foo") in the
        /// matching ".ViewModels." namespace of the same assembly.
        /// </summary>
        private static Type DefaultResolver(Type viewType)
        {
            var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
            var suffix = name.EndsWith("View") ? "Model" : "ViewModel";
            return Type.GetType($"{name}{suffix}, {viewType.Assembly.FullName}");
        }
    }

    public static class ViewModelLocator
    {
        public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
            "AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator), new PropertyMetadata(null, OnAutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject obj) => (bool?)obj.GetValue(AutoWireViewModelProperty);

        public static void SetAutoWireViewModel(DependencyObject obj, bool? value) => obj.SetValue(AutoWireViewModelProperty, value);

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue as bool? == true)
                ViewModelLocationProvider.AutoWireViewModelChanged(d, (view, viewModel) => ((FrameworkElement)view).DataContext = viewModel);
        }
    }
}
