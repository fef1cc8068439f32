/*
 * Lets callers get any type T from the Unity container through this object, without holding the
 * container themselves.
 */
using Unity;

namespace OBNELIN.Marker.Builder
{
   internal class GenericFactory
   {
      private readonly IUnityContainer _container;
      public GenericFactory(IUnityContainer container)
      {
         _container = container;
      }

      public T Create<T>()
      {
         T genericType = _container.Resolve<T>();

         return genericType;
      }
   }
}
