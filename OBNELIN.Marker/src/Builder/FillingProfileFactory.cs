/*
 * Resolves a filling profile of the requested type from the Unity container and casts it to
 * BaseFillingProfile, so a type that does not derive from it throws at the cast.
 */
using System;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using Unity;

namespace OBNELIN.Marker.Builder
{
   internal class FillingProfileFactory
   {
      private readonly IUnityContainer _container;
      public FillingProfileFactory(IUnityContainer container)
      {
         _container = container;
      }

      public BaseFillingProfile Create(Type fillingProfileType)
      {
         var profile = (BaseFillingProfile)_container.Resolve(fillingProfileType);

         return profile;
      }
   }
}
