/*
 * Shows the GUIResources text whose key is the value's string form, or that string itself when
 * there is no entry. Converting back returns the displayed string, not the key, and an empty
 * string for null.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.Common.GUI
{
    public sealed class TranslationConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null)
                return null;

            var resources = new ResourceManager("OBNELIN.Marker.Assets.GUIResources", typeof(GUIResources).Assembly);
            var resourceString = resources.GetString(value.ToString() ?? string.Empty);
            return resourceString ?? value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? string.Empty;
        }
    }
}
