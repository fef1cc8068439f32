using System;
using System.Globalization;
using System.Windows.Data;

namespace OBNELIN.Marker.GUI.Plugin.Converters
{
    /// <summary>
    /// Shows a plug-in category (its interface type, e.g. BaseMarkableVectorGraphic) by name, without
    /// the "Base" prefix.
    /// </summary>
    public class PluginCategoryToDisplayNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Type type)) return value?.ToString();
            var name = type.Name;
            return name.StartsWith("Base") && name.Length > 4 ? name.Substring(4) : name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => null;
    }
}
