/*
 * Maps any FontStyle other than Normal to true, and maps true back to Italic and anything else to
 * Normal, so a non-Normal style reads back as Italic.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OBNELIN.Marker.VectorGraphicElement.GUI {
  public class FontStyleConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      return value is FontStyle fontStyle && fontStyle != FontStyle.Normal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => (value != null && (bool)value) ? FontStyle.Italic : FontStyle.Normal;
  }
}
