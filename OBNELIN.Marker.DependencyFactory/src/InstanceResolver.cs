using System;

namespace OBNELIN.Marker.DependencyFactory
{
    /// <summary>
    /// Lets code outside the dependency container ask it for instances: the composition root
    /// sets ResolverDelegate (type in, instance out) before anything is created. A program with
    /// no composition root gets null.
    /// </summary>
    public static class InstanceResolver
    {
        public static Func<object, object> ResolverDelegate { get; set; }

        public static T Create<T>() => (T)ResolverDelegate?.Invoke(typeof(T));
    }
}
