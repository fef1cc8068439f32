/*
 * XAML markup extension that returns the display texts of an enum's members, looked up in the
 * Enums resources or made from the member name with underscores as spaces. Only the first Count
 * members are used. OrderByName sorts by display text and takes precedence. Otherwise, when
 * CustomOrder is empty, ToolTip gives (text, tooltip) tuples, IncludeEnum gives (text, value)
 * tuples, and plain texts come back when neither is set.
 */
using System;
using System.Linq;
using System.Resources;
using System.Windows.Markup;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.Common.GUI
{
    using Assets = OBNELIN.Marker.Assets.Enums;

    public sealed class EnumerateExtension : MarkupExtension
    {
        public Type Type { get; set; }
        public bool ToolTip { get; set; }
        public bool IncludeEnum { get; set; } = false;
        public string CustomOrder { get; set; }
        public bool OrderByName { get; set; } = false;
        public int Count { get; set; } = int.MaxValue;

        public EnumerateExtension(Type type)
        {
            Type = type;
        }
        
        public EnumerateExtension(Type type, bool orderByName)
        {
            Type        = type;
            OrderByName = orderByName;
        }
        
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var names = Enum.GetNames(Type);
            // Enums whose underlying type is not int fail at this cast.
            var enumValues = (int[])Enum.GetValues(Type);
            var values = new string[Math.Min(names.Length, Count)];
            var valuesWithToolTips = new Tuple<string, string>[Math.Min(names.Length, Count)];
            var enumsWithToolTips = new Tuple<string, object>[Math.Min(names.Length, Count)];

            var resources = new ResourceManager("OBNELIN.Marker.Assets.Enums", typeof(Assets).Assembly);
            for (var i = 0; i < Math.Min(names.Length, Count); ++i)
            {
                values[i] = resources.GetString(Type.FullName + "___" + names[i]);
                values[i] = values[i] == null ? names[i].Replace('_', ' ') : values[i].Replace("\\t", "\t");

                valuesWithToolTips[i] = Tuple.Create(values[i], resources.GetString(Type.FullName + "___ToolTip_" + names[i]));
                enumsWithToolTips[i]  = Tuple.Create(values[i], Enum.Parse(Type, names[i]));
            }

            if (OrderByName)
                return ToolTip ? (object)valuesWithToolTips.OrderBy(x => x.Item1) : values.OrderBy(x => x);

            if (string.IsNullOrEmpty(CustomOrder))
                return ToolTip ? (object)valuesWithToolTips : (IncludeEnum ? (object)enumsWithToolTips : values);

            // CustomOrder lists indexes joined by underscores: "2_0_1" returns the third, first
            // and second texts as plain strings. Each index must be below the number of texts
            // kept.
            var orderList = CustomOrder.Split('_').Select(int.Parse).ToArray();
            return orderList.Select(x => values[x]).ToArray();
        }
    }
}
