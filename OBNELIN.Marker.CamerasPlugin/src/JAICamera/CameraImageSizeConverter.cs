/*
 * Joins the first two values of a WPF multi-binding with " x ", so "360" and "240" give "360 x
 * 240". Converting back is not supported.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace OBNELIN.Marker.CamerasPlugin.JAICamera
{
	[ValueConversion(typeof (string), typeof (string))]
	internal class CameraImageSizeConverter : IMultiValueConverter
	{
		#region IMultiValueConverter Members

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// These are direct casts, so a non-string value throws, and values after the second
			// are ignored.
			return (string) values[0] + " x " + (string) values[1];
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
