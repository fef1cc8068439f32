/*
 * Maps a bool to one of two configurable objects, TrueValue or FalseValue, and maps such an object
 * back to the bool. Non-bool input converts to null, and a value matching neither converts back to
 * null. A value matching both gives true, since TrueValue is tested first.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OBNELIN.Marker.Common.GUI
{
    [ValueConversion(typeof(bool), typeof(object))]
    public sealed class GenericBooleanConverter : IValueConverter 
    {
        public object TrueValue { get; set; }
        public object FalseValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool) || value == null)
                return null;

            var isTrue = (bool) value;
            return isTrue ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return IsEqual(value, TrueValue)
                ? (object) true
                : (IsEqual(value, FalseValue) ? false : (object) null);
        }

        /// <summary>
        /// Falls back to IComparable, so values that compare equal but are not equal by Equals
        /// still match. A CompareTo that rejects the other type counts as unequal.
        /// </summary>
        private static bool IsEqual(object x, object y)
        {
            if(Equals(x, y))
                return true;

            var comp = x as IComparable;
            try
            {
                return comp != null && comp.CompareTo(y) == 0;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
