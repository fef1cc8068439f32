/*
 * Converts an SKBitmap into a WPF WriteableBitmap for display. Any other value, including null,
 * gives null, and converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace OBNELIN.Marker.Common.GUI
{
    public class BitmapImageConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is SKBitmap bitmap) ? null : bitmap.ToWriteableBitmap();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
