/*
 * Resolves a filler from the Unity container using the FillerType carried by a filling profile, so
 * the profile decides which concrete filler is built.
 */
using OBNELIN.Marker.VectorGraphicElement.Filling;
using Unity;

namespace OBNELIN.Marker.Builder
{
   internal class FillerFactory
   {
      private readonly IUnityContainer _container;
      public FillerFactory(IUnityContainer container)
      {
         _container = container;
      }

      public BaseFiller Create(BaseFillingProfile fillingProfile)
      {
         var filler = (BaseFiller)_container.Resolve(fillingProfile.FillerType);

         return filler;
      }
   }
}
