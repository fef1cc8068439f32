/*
 * Resolves a job definition from the Unity container and sets the caller's label on it before
 * returning it.
 */
using OBNELIN.Marker.Job;
using Unity;

namespace OBNELIN.Marker.Builder
{
   internal class JobDefinitionFactory
   {
      private readonly IUnityContainer _container;
      public JobDefinitionFactory(IUnityContainer container)
      {
         _container = container;
      }

      public JobDefinition Create(string jobLabel)
      {
         var jobDefinition = _container.Resolve<JobDefinition>();
         // Label is set after resolution, so it replaces whatever value the container gave it.
         jobDefinition.Label = jobLabel;

         return jobDefinition;
      }
   }
}
