/*
 * Shows a type, or any value, by its GUIResources text, keyed by its string form with dots
 * replaced by underscores. Type A.B.C uses key A_B_C, and the full name is shown when there is no
 * entry. ConvertBack reverses this to a Type.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.Common.GUI
{
    using Assets = OBNELIN.Marker.Assets.GUIResources;

    public sealed class TypeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            var resources = new ResourceManager("OBNELIN.Marker.Assets.GUIResources", typeof(Assets).Assembly);
            var resourceString = resources.GetString(value.ToString().Replace('.', '_'));
            return resourceString ?? value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = (string) value;
            var resources = new ResourceManager("OBNELIN.Marker.Assets.GUIResources", typeof(Assets).Assembly);
            // The displayed text is matched against the resource values; the matching key, with
            // underscores turned back into dots, is the type name. Text with no entry is the full type name.
            var set = resources.GetResourceSet(CultureInfo.InvariantCulture, true, true);
            if (set != null)
                foreach (DictionaryEntry entry in set)
                {
                    var key = entry.Key.ToString();
                    // The invariant set supplies the keys, but GetString reads each value in the
                    // current UI culture, so translated text shown to the user still matches.
                    if (s == resources.GetString(key))
                        return Type.GetType(key.Replace('_', '.'));
                }
            // Type.GetType finds only names it can resolve, such as assembly-qualified names or
            // types in the calling assembly or the core library.
            if (s != null && Type.GetType(s) != null)
                return Type.GetType(s);

            throw new ArgumentException("ConvertBack (GUIResources): unknown type value for type " + targetType.Name);
        }
    }
}
