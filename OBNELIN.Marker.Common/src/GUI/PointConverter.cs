/*
 * Multi-value converter that takes a dvec3 point in values[0] and a dmat4 in values[1], transforms
 * the point as a homogeneous point with w = 1, and returns its xyz. The last matrix seen is kept
 * in _transformation, so ConvertBack can apply its inverse and return the point with that matrix.
 * A translation by (1,0,0) maps (2,3,4) to (3,3,4) and back.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using GlmSharp;

namespace OBNELIN.Marker.Common.GUI
{
    public class PointConverter: IMultiValueConverter
    {
        private dmat4 _transformation = dmat4.Identity;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null) return null;
            if(values[0] == null) return null;
            if (!(values[1] is dmat4)) return null;

            var point = (dvec3)values[0];
            _transformation = (dmat4)values[1];

            var result = _transformation * new dvec4(point, 1);
            return result.xyz;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            var point = (dvec3)value;
            return new object[] { (_transformation.Inverse * new dvec4(point, 1)).xyz, _transformation};
        }
    }
}
