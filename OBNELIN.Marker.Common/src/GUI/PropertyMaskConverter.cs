/*
 * Returns the PropertyMap entry of a PropertyMask whose key is Namespace, a dot and the string
 * ConverterParameter, so Namespace A and parameter B read key "A.B". A non-mask value, a blank
 * parameter or a missing key gives MultipleValuesFlag.None, and converting back gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OBNELIN.Marker.Common.GUI
{
    public class PropertyMaskConverter: IValueConverter
    {
        public string Namespace { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var realParameter = (parameter as string) ?? string.Empty;
            return value is PropertyMask mask 
                       && !string.IsNullOrWhiteSpace(realParameter)
                       && mask.PropertyMap.ContainsKey($"{Namespace}.{realParameter}")
                       ? mask.PropertyMap[$"{Namespace}.{realParameter}"]
                       : MultipleValuesFlag.None;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
