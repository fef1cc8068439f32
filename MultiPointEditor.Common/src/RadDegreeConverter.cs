/*
 * Converts a radian double to a degree string for WPF bindings and parses edited text back into
 * radians.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using OBNELIN.Marker.Corrections;

namespace MultiPointEditor.Common
{
    [ValueConversion(typeof(double), typeof(string))]
    public class RadDegreeConverter : IValueConverter
    {
        public RadDegreeConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // For example, Math.PI / 2 becomes "90", formatted with the current culture rather
            // than the culture argument.
            return (180 / Math.PI * (double)value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // "180" gives Math.PI, while null or non-numeric text makes double.Parse throw.
            return (double.Parse(value as string) * Math.PI) / 180;
        }
    }
}
