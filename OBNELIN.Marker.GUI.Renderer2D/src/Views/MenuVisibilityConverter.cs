/*
 * Returns Visible only when the value is a JobElementHolderViewModel whose JobElement is a
 * MarkableGroup and the underscore-separated parameter contains the ungroup token. Every other
 * value or parameter, including null, gives Collapsed, and ConvertBack returns null.
 */
using OBNELIN.Marker.InternalPlugin.JobElements;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    public sealed class MenuVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = Visibility.Collapsed;

            if (value == null || parameter is not string
                || value is not JobElementHolderViewModel jobElementHolderViewModel)
                return result;

            var args = ((string)parameter).Split(new char[] { '_' });

            if (args.Contains("ungroup"))
                if (jobElementHolderViewModel.JobElementHolder.JobElement is MarkableGroup)
                    result = System.Windows.Visibility.Visible;

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => null;
    }
}
