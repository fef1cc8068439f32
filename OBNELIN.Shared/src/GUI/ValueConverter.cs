using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using GlmSharp;

namespace OBNELIN.Shared.GUI
{
	/// <summary>
	/// Converts a double to a scaled value
	/// Use it with a resource providing the Scale double value.
	/// This scale should provide the conversion from m to your output unit in one operation.
	/// </summary>
	/// <example>
	/// To convert an initially set double value of 0.3 m (as the UI shows) to an XML value containing [mm]
	/// you need a Converter Factor 0.001
	///		&lt;gui:ScaleConverter x:Key="DistanceConverter" Scale="0.001">
	/// </example>
	public class ScaleConverter : IValueConverter
	{
		private double _scale;

		/// <summary>
		/// the factor to scale values with. Left operant in a multiplication. The right is the one provided from source interface.
		/// </summary>
		public double Scale
		{
			get { return _scale; }
			set { _scale = value; }
		}

		/// <summary>
		/// Basic ctor.
		/// sets Scale to 0.001 creating a conversion from [m] to [mm]
		/// </summary>
		public ScaleConverter()
		{
			Scale = 0.001;
		}

		/// <summary>
		/// scale value by Scale or by optional parameter.
		/// </summary>
		/// <remarks>parameter may be a double value or null</remarks>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The parameter has to be a boxed double or null; a string parameter from XAML throws
			// here. A null value yields null rather than 0.
			double factor = (double?)parameter ?? Scale;
			return factor * (double?)value;
		}

		/// <summary>
		/// Divides a double or a parsable string by Scale.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null || (value is string && string.IsNullOrWhiteSpace((string)value))) return null;

			// Parsing uses the thread culture, not the culture argument, so the decimal separator
			// follows the machine settings. Non-numeric text throws FormatException.
			double result = value is double ? (double)value : double.Parse((string)value);
			// With the default Scale 0.001, an input of 25 gives 25000. ConvertBack divides by
			// Scale and never uses the parameter, so a value converted with a parameter factor
			// does not round-trip.
			return result / Scale;
		}
	}

	/// <summary>
	/// Converter that calculates the scale applicable for te current zoom level
	/// </summary>
	/// <example>
	/// <code>
	/// &lt;gui:DynamicScaleConverter x:Key="DynamicScaleConverter" Scale="{Binding Source={StaticResource DistanceConverter}, Path=Scale}"/&gt;
	/// </code>
	/// </example>
	public class DynamicScaleConverter : IMultiValueConverter
	{
		/// <summary>
		/// Scale applied according to the initially defined scale
		/// </summary>
		public double Scale { get; private set; }
		#region IMultiValueConverter Members

		/// <summary>
		/// Multiplies the first value by the scale given as second value.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Only double or double? targets get a result. Any unset binding value also returns
			// null.
			if (!(targetType == typeof(double) || targetType == typeof(double?)) || values == null || values.Any(x => x == DependencyProperty.UnsetValue))
				return null;

			// The scale is stored for ConvertBack before the null check on values[0]. It has to be
			// the second binding; a missing one counts as 1. Any other boxed type than double
			// throws.
			Scale = values[1] == null ? 1d : (double)values[1];

			if (values[0] == null) return null;

			double value;

			if (double.TryParse(values[0].ToString(), out value)) return Scale * value;

			return null;
		}

		/// <summary>
		/// Divides the value by the last used scale and returns it together with that scale.
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			// Scale is whatever the latest Convert stored, so a round trip only undoes the scaling
			// while no other binding has used this instance in between. Before any Convert, Scale
			// is 0 and a non-null double divides to infinity or NaN. A value that is not a double
			// yields 0.
			return new object[] { (value as double?) / Scale ?? default(double), Scale };
		}

		#endregion
	}

	/// <summary>
	/// A converter which converts a BindablePoint type to a string containing distances separated by "x"
	/// </summary>
	public class VectorDistanceConverter : IValueConverter
	{
		#region IValueConverter Members

		/// <summary>
		/// Convert a BindablePoint to a string
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null) return string.Empty;

			if (!(value is dvec3) && !(value is BindablePoint)) return string.Empty;

			dvec3 vec = (value is dvec3) ? (dvec3)value : ((BindablePoint)value).ToDvec3();

			// The scale is the application-wide DistanceConverter resource, so every vector
			// follows the same unit as the other distance fields.
			ScaleConverter converter = Application.Current.TryFindResource("DistanceConverter") as ScaleConverter;

			if (converter == null) 
				return value.ToString(); // converter is not found

			// The separator gets a space on each side, e.g. "1 x 2.5 x 0".
			string separator = parameter as string ?? "x";

			return ToString(vec.x, converter) + " " + separator + " "
				   + ToString(vec.y, converter) + " " + separator + " "
				   + ToString(vec.z, converter);
		}

		private static string ToString(double x, ScaleConverter scale)
		{
			object cvtValue = scale?.Convert(x, typeof(string), null, null);
			// "0.###" keeps at most three decimals and drops trailing zeros, so 12.3456 is shown
			// as "12.346" and 2.5 as "2.5".
			return cvtValue != null ? ((double) cvtValue).ToString("0.###") : "1";
		}

		/// <summary>
		/// Convert back is not supported at the moment
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}

	/// <summary>
	/// A converter which trims whitespaces. It may be parameterized with another char that should be removed.
	/// </summary>
	public class TrimConverter : IValueConverter
	{
		#region IValueConverter Members

		/// <summary>
		/// Trims the chars given as string or char parameter, otherwise whitespaces.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string charsToTrim = (string)(parameter as string);

			// Every character of the string parameter is trimmed on its own, not as one sequence.
			// A non-string value throws InvalidCastException; a null value throws
			// NullReferenceException.
			if (charsToTrim != null) return ((string)value).Trim(charsToTrim.ToArray());

			char chartTrim = default(char);

			if (parameter is char)
			{
				chartTrim = (char)parameter;
				return ((string)value).Trim(chartTrim);
			}

			return ((string)value).Trim();
		}

		/// <summary>
		/// Converting back is not supported; returns null.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}

		#endregion
	}

	/// <summary>
	/// A hacky converter hackacky applying scaling...
	/// </summary>
	public class DashedLinePatternConverter : IValueConverter
	{
		#region IValueConverter Members

		/// <summary>
		/// Converts a list of lengths to a space separated string of scaled values.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			ScaleConverter _cvtMeterToMillimeter = Application.Current.TryFindResource("DistanceConverter") as ScaleConverter;

			IList<double> pattern = value as IList<double>;
			// Each length is scaled by the shared DistanceConverter. With Scale 1000, {0.001,
			// 0.0025} becomes "1 2.5". If the resource is not found, any non-null list throws
			// NullReferenceException.
			return (pattern != null) ? string.Join(" ", pattern.Select(x => ((double)_cvtMeterToMillimeter.Convert(x, typeof(string), null, null)).ToString("0.###"))) : string.Empty;
		}

		/// <summary>
		/// Converts a whitespace separated string back to a list of unscaled lengths.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			string input = value as string;

			ScaleConverter _cvtMeterToMillimeter = Application.Current.TryFindResource("DistanceConverter") as ScaleConverter;
			// Runs of whitespace split the values, and empty pieces from leading or trailing
			// blanks are dropped. Blank input gives an empty list. Each piece goes through
			// ScaleConverter.ConvertBack, so "1 2.5" with Scale 1000 gives {0.001, 0.0025}.
			List<double> pattern = (string.IsNullOrWhiteSpace(input)) ? new List<double>() : Regex.Split(input, @"\s+").Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => (double)_cvtMeterToMillimeter.ConvertBack(x, typeof(double), null, null)).ToList();

			return pattern;
		}

		#endregion
	}

	/// <summary>
	/// A converter which converts a bindable point type to a dvec3
	/// </summary>
	public class BindablePointConverter : IValueConverter
	{
		#region IValueConverter Members

		/// <summary>
		/// Converts a BindablePoint to a dvec3.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null value is treated as a default BindablePoint; a value of any other type throws
			// InvalidCastException.
			var vec = value != null ? (BindablePoint)value : new BindablePoint();
			return vec.ToDvec3();
		}

		/// <summary>
		/// Converts a dvec3 to a BindablePoint.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null value becomes a default dvec3; any other type throws InvalidCastException.
			var vec = value != null ? (dvec3)value : new dvec3();
			return vec.ToBindablePoint();
		}

		#endregion
	}

	/// <summary>
	/// A converter which converts between radian to degree and vice versa
	/// </summary>
	public class RadToDegreeConverter : IValueConverter
	{
		#region IValueConverter Members

		/// <summary>
		/// Converts radians to degrees.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null value gives 0. Only a boxed double is accepted, so π converts to 180.
			double radVal = value == null ? 0 : (double)value;
			return radVal * 180.0 / Math.PI;
		}

		/// <summary>
		/// Converts degrees to radians.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			double radVal = value == null ? 0.0 : (double)value;
			return radVal * Math.PI / 180.0;
		}
		#endregion
	}

	/// <summary>
	/// provides a StringFormat with DecimalPlaces decimal places, using thousands separators when the value is true
	/// </summary>
	public class DecimalPlacesInStringFormatConverter : IValueConverter
	{
		/// <summary>
		/// declares how many decimal places shall 
		/// be generated for StringFormat
		/// </summary>
		public static int DecimalPlaces = 3;

		#region IValueConverter Members

		/// <summary>
		/// Returns the format string for the given thousands separator flag.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A non-bool value falls back to the plain format. With DecimalPlaces 3 that is
			// "0.###", so 1234.5 shows as "1234.5".
			if (!(value is bool)) return "0." + string.Join("", Enumerable.Repeat("#", DecimalPlaces));

			bool useThousandsSeparator = (bool)value;
			// "N3" adds group separators and always three decimals, e.g. 1234.5 becomes
			// "1,234.500" in an English culture.
			return useThousandsSeparator ? $"N{DecimalPlaces}" : "0." + string.Join("", Enumerable.Repeat("#", DecimalPlaces));
		}

		/// <summary>
		/// Converting back does nothing.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
		#endregion
	}

	/// <summary>
	/// Accepts a value and a string, returns the string formatted with value
	/// </summary>
	public class StringFormatter : IMultiValueConverter
	{
		#region IMultiValueConverter Members

		/// <summary>
		/// Formats the first value with the format given as second value.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => string.Format($"{{0:{values[1]}}}", values[0]);

		/// <summary>
		/// Parses the string back to a double; the format is not returned.
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			// Unparsable text becomes 0. The null in the second slot leaves the format binding
			// without a value.
			double s = double.TryParse((string)value, out var v) ? v : 0;
			return new object[] {s, null};
		}
		#endregion
	}
}
