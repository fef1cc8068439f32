/*
 * Builds job executors and their profiles: CreateProfile finds the profile type nested as Profile
 * inside an executor type and resolves it from the container, and Create gets the executor through
 * the plugin delegate and applies a profile to it.
 */
using System;
using OBNELIN.Marker.Job.Executor;
using Unity;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.Builder
{
   internal class JobExecutorFactory
   {
      private readonly IUnityContainer _container;
      private readonly Func<Type, BasePlugin> _pluginFactory;

      public JobExecutorFactory(IUnityContainer container, Func<Type, BasePlugin> pluginFactory)
      {
         _container = container;
         _pluginFactory = pluginFactory;
      }
      public BaseJobExecutor Create(BaseJobExecutorProfile jobExecutorProfile)
      {
         var jobExecutor = (BaseJobExecutor)_pluginFactory.Invoke(jobExecutorProfile.JobExecutorType);

         // The profile is applied before returning, so callers receive an executor already
         // configured.
         jobExecutor.ApplyProfile(jobExecutorProfile);

         return jobExecutor;
      }

      public BaseJobExecutorProfile CreateProfile(Type jobExecutorType)
      {
         var jobExecutorAssembly = jobExecutorType.Assembly;
         // In reflection names "+" separates nested types, so for an executor type X this looks up
         // X.Profile, and GetType returns null if there is none.
         var jobExecutorProfileType = jobExecutorAssembly.GetType(jobExecutorType.FullName + "+Profile");

         var jobExecutorProfile = (BaseJobExecutorProfile)_container.Resolve(jobExecutorProfileType);
         return jobExecutorProfile;
      }
   }
}
