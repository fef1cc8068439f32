/*
 * Maps weights heavier than Normal to true, and maps true back to Bold and anything else to
 * Normal, so any heavier weight reads back as Bold.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OBNELIN.Marker.VectorGraphicElement.GUI {
  public class FontWeightConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      return value is FontWeight fontWeight && fontWeight > FontWeight.Normal;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => (value != null && (bool)value) ? FontWeight.Bold : FontWeight.Normal;
  }
}
