/*
 * Resolves a markable configuration and gives it a marker profile for the job element's kind:
 * vector graphic elements get a vector profile and bitmap graphic elements a bitmap profile.
 */
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using Unity;

namespace OBNELIN.Marker.Builder
{
   internal class MarkableConfigurationFactory
   {
      private readonly IUnityContainer _container;

      public MarkableConfigurationFactory(IUnityContainer container)
         => _container = container;

      public MarkableConfiguration Create(System.Type jobElementType)
      {
         var markableConfiguration = _container.Resolve<MarkableConfiguration>();
         // Cases are tried in order, and a type that derives from neither base class keeps the
         // MarkerProfile the container gave the configuration.
         switch (jobElementType)
         {
            case var type when typeof(BaseMarkableVectorGraphic).IsAssignableFrom(type):
               markableConfiguration.MarkerProfile = _container.Resolve<VectorGraphicMarkerProfile>();
               break;
            case var type when typeof(BaseMarkableBitmapGraphic).IsAssignableFrom(type):
               markableConfiguration.MarkerProfile = _container.Resolve<BitmapMarkerProfile>();
               break;
         }

         return markableConfiguration;
      }
   }
}
