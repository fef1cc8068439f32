/*
 * Picks a brush color for a bound job element by its runtime type and wraps it in a new
 * SolidColorBrush. Conversion runs one way only, since ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Converters
{
    public class JobElementToColorConverter : IValueConverter
    {
        #region Public Methods

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            var c = Colors.DarkGray;

            // The checks run in this order, so a value matching several base types takes the first
            // color; null or any other value keeps dark gray.
            if (value is BaseMarkableJobElement)
            {
                c = Colors.Tomato;
            }
            else if (value is BaseAutomationJobElement)
            {
                c = Colors.DodgerBlue;
            }
            else if (value is BaseJobElement)
            {
                c = Colors.Maroon;
            }

            return new SolidColorBrush(c);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
