/*
 * Binds a Direction value to a bool for the one option named by the converter parameter. Convert
 * is true only on a match. ConvertBack returns that direction for true and Binding.DoNothing
 * otherwise, so clearing an option leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OBNELIN.Marker.VectorGraphicElement.GUI {
  public class DirectionConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      if (!Enum.TryParse((string)parameter, out Direction wanted)) throw new ArgumentException($"Unknown direction: {parameter}");
      return value is Direction direction && direction == wanted;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      if (!Enum.TryParse((string)parameter, out Direction wanted)) throw new ArgumentException($"Unknown direction: {parameter}");
      return (value != null && (bool)value) ? wanted : Binding.DoNothing;
    }
  }
}
