/*
 * Shows only the file name of a bound path string, so C:\data\a.txt shows a.txt. A non-string or
 * null shows the GUIResources not-selected text, and converting back gives null.
 */
using OBNELIN.Marker.Assets;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace OBNELIN.Marker.Common.GUI
{
    public sealed class FilePathConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is string path) ? GUIResources.Notselected : Path.GetFileName(path);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
