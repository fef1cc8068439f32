/*
 * Defines two attached properties, ParameterValue and ParameterValue2, that let any
 * DependencyObject carry an extra value, null by default. Each comes with the static Get and Set
 * accessors that WPF uses for attached properties.
 */
using System.Windows;

namespace OBNELIN.Marker.Common.GUI
{
    public class ParameterHolder : DependencyObject
    {
        public static readonly DependencyProperty ParameterValueProperty =
            DependencyProperty.RegisterAttached(
                "ParameterValue",
                typeof(object),
                typeof(ParameterHolder),
                new FrameworkPropertyMetadata(null));

        public static object GetParameterValue(DependencyObject obj)
        {
            return obj.GetValue(ParameterValueProperty);
        }

        /// <summary>
        /// The setter accepts only bool while the property type is object, so other values must be
        /// stored with SetValue directly.
        /// </summary>
        public static void SetParameterValue(DependencyObject obj, bool value)
        {
            obj.SetValue(ParameterValueProperty, value);
        }

        public static readonly DependencyProperty ParameterValue2Property =
            DependencyProperty.RegisterAttached(
                "ParameterValue2",
                typeof(object),
                typeof(ParameterHolder),
                new FrameworkPropertyMetadata(null));

        public static object GetParameterValue2(DependencyObject obj)
        {
            return obj.GetValue(ParameterValue2Property);
        }

        public static void SetParameterValue2(DependencyObject obj, bool value)
        {
            obj.SetValue(ParameterValue2Property, value);
        }
    }
}
