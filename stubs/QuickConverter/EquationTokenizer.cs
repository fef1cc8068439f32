// Plain stand-in for QuickConverter (not served by the registry): keeps the namespaces and
// extension-method classes that views register for XAML expressions; no expression is evaluated.
using System;
using System.Collections.Generic;

namespace QuickConverter
{
    public static class EquationTokenizer
    {
        private static readonly HashSet<string> Namespaces = new HashSet<string>();
        private static readonly HashSet<Type> ExtensionMethodTypes = new HashSet<Type>();

        /// <summary>Makes the namespace of the given type known to expressions.</summary>
        public static void AddNamespace(Type type) => Namespaces.Add(type.Namespace);

        public static void AddExtensionMethods(Type type) => ExtensionMethodTypes.Add(type);
    }
}
