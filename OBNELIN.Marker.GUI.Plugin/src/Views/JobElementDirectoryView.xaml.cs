/*
 * Code-behind for the job element directory view, plus a converter for its item labels. The view
 * hands itself to the view model's dialog service as caller. It keeps the view model's
 * IsHorizontal flag in step with its shape, where wider than tall counts as horizontal. Size
 * changes also rotate ParentTransform by −90° and move the root name.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Plugin.Converters;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Shared;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
	/// <summary>
	/// Interaction logic for JobElementDirectoryView.xaml
	/// </summary>
	public partial class JobElementDirectoryView
	{
		public JobElementDirectoryView()
		{
			// Subscribed before InitializeComponent, so a DataContext set while the XAML loads is
			// still handled.
			DataContextChanged += OnDataContextChanged;
			InitializeComponent();
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (DataContext is JobElementDirectoryViewModel vm)
			{
				vm.DialogService.Caller = this;
				// Actual sizes are 0 before layout, so this starts as false until OnSizeChanged
				// runs.
				vm.IsHorizontal = ActualWidth > ActualHeight;
			}
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			bool isHorizontal = e.NewSize.Width > e.NewSize.Height;
			ParentTransform.Angle = isHorizontal ? -90 : 0;
			RootTreeViewName.HorizontalAlignment = isHorizontal ? HorizontalAlignment.Left : HorizontalAlignment.Center;
			RootTreeViewName.VerticalAlignment = isHorizontal ? VerticalAlignment.Center : VerticalAlignment.Top;
			if (DataContext is JobElementDirectoryViewModel ovm)
				ovm.IsHorizontal = isHorizontal;
		}
	}

	public sealed class JobElementTextConverter : IValueConverter
	{
		/// <summary>
		/// A category tuple is named through the converter passed as parameter; anything else falls
		/// back to ToString.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;
			if (value is Metadata md)
				return md.ShortLabel;
			if (value is Tuple<Type, System.Collections.Generic.IList<MetadataViewModel>> tuple && parameter is PluginCategoryToDisplayNameConverter pca)
				return pca.Convert(tuple.Item1, targetType, null, culture);
			return value.ToString();
		}

		/// <summary>
		/// One-way only; always returns null.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}

}
