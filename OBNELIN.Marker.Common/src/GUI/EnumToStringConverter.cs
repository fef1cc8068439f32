/*
 * Turns enum values into display text from the Enums resources, and maps display text back to the
 * enum value. Keys have the form "<type full name>___<member>". Without an entry, the member name
 * is shown with underscores as spaces, so Very_Fast becomes "Very Fast".
 */
using System;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.Common.GUI
{
    using Assets = Assets.Enums;

    public sealed class EnumToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            var resources = new ResourceManager("OBNELIN.Marker.Assets.Enums", typeof (Assets).Assembly);
            var resourceString = resources.GetString(string.Format("{0}___{1}", value.GetType().FullName, value));
            return resourceString != null ? resourceString.Replace("\\t", "\t") : value.ToString().Replace('_', ' ');
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Takes either the text or a tuple whose first item is the text, and re-escapes tabs
            // to match the stored resource form.
            var s = (value is string ? value as string : ((Tuple<string, string>)value)?.Item1)?.Replace("\t", "\\t");

            var resources = new ResourceManager("OBNELIN.Marker.Assets.Enums", typeof(Assets).Assembly);
            // Nullable enum targets are matched against their underlying enum.
            var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            foreach (var val in Enum.GetValues(enumType))
            {
                if (s == resources.GetString($"{enumType.FullName}___{val}") || s?.Replace(' ', '_') == val.ToString())
                    return val;
            }

            throw new ArgumentException("ConvertBack: unknown enum value for type " + targetType.Name);
        }
    }
}
