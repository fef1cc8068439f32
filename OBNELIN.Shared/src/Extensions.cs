using System;
using GlmSharp;
using OBNELIN.Shared.GUI;

namespace OBNELIN.Shared
{
    public static class Extensions
    {
        public static BindablePoint ToBindablePoint(this dvec3 value) => new BindablePoint(value.x, value.y, value.z);

        /// <summary>The messages of an exception and its inner exceptions, one a line.</summary>
        public static string GetAllMessages(this Exception exception)
        {
            var messages = new System.Collections.Generic.List<string>();
            for (var e = exception; e != null; e = e.InnerException) messages.Add(e.Message);
            return string.Join(Environment.NewLine, messages);
        }

        /// <summary>The stack traces of an exception and its inner exceptions, one after the other.</summary>
        public static string GetAllStackTraces(this Exception exception)
        {
            var traces = new System.Collections.Generic.List<string>();
            for (var e = exception; e != null; e = e.InnerException) traces.Add(e.StackTrace);
            return string.Join(Environment.NewLine, traces);
        }

        public static BindablePoint ToBindablePoint(this dvec2 value) => new BindablePoint(value.x, value.y, 0);

        public static dvec2 ToDvec2(this System.Windows.Point value) => new dvec2(value.X, value.Y);

        public static System.Windows.Point ToPoint(this dvec2 value) => new System.Windows.Point(value.x, value.y);

        public static dvec3 ToDvec3(this System.Windows.Point value) => new dvec3(value.X, value.Y, 0);

        public static double ToRadians(this double degrees) => degrees * Math.PI / 180;

        public static double ToDegree(this double radians) => radians * 180 / Math.PI;

        /// <summary>Visible for true, Collapsed for false.</summary>
        public static System.Windows.Visibility ToVisibility(this bool visible) => visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Whether the type is, derives from or implements baseType, and the type that matched. An
        /// open generic baseType (e.g. typeof(List&lt;&gt;)) matches whatever its type arguments are.
        /// </summary>
        public static (bool, Type) InheritsFrom(this Type type, Type baseType)
        {
            bool Matches(Type candidate) => candidate == baseType
                || (baseType.IsGenericTypeDefinition && candidate.IsGenericType && candidate.GetGenericTypeDefinition() == baseType);

            for (var current = type; current != null; current = current.BaseType)
                if (Matches(current)) return (true, current);
            foreach (var implemented in type.GetInterfaces())
                if (Matches(implemented)) return (true, implemented);
            return (false, null);
        }
    }
}
