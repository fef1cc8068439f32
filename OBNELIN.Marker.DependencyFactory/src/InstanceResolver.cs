using System;

namespace OBNELIN.Marker.DependencyFactory
{
    /// <summary>
    /// Lets code outside the dependency container ask it for instances: the composition root
    /// sets ResolverDelegate (type in, instance out) before anything is created.
    /// </summary>
    public static class InstanceResolver
    {
        public static Func<object, object> ResolverDelegate { get; set; }

        public static T Create<T>() => (T)ResolverDelegate(typeof(T));
    }
}
