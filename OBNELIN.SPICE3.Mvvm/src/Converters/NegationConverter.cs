/*
 * A WPF value converter that inverts a boolean in both binding directions; ConvertBack reuses
 * Convert because negation undoes itself.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace OBNELIN.SPICE3.Mvvm.Converters
{
    [ValueConversion(typeof(Boolean), typeof(Boolean))]
    public class NegationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a bool, including null, yields false here.
            if (targetType == typeof(Boolean))
                return value is bool && !(bool)value;

            if (targetType == typeof(Boolean?))
            {
                Boolean? val = (Boolean?)value;
                // Null stays null, and only a present value is negated.
                return (!val.HasValue ? null : new Boolean?(!val.Value));
            }

            // Any other target type, such as String, throws.
            throw new InvalidOperationException("The target must be a boolean");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
