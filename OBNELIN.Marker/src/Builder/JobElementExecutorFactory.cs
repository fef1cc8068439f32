/*
 * Resolves a job element executor of a given type from the Unity container, and accepts only types
 * that derive from BaseJobElementExecutor.
 */
using System;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using Unity;

namespace OBNELIN.Marker.Builder
{
   internal class JobElementExecutorFactory
   {
      private readonly IUnityContainer _container;
      public JobElementExecutorFactory(IUnityContainer container)
      {
         _container = container;
      }

      internal BaseJobElementExecutor Create(Type jobElementExecutorType)
      {
         // Checking assignability first turns a wrong type into an ApplicationException naming
         // both types, rather than a bare cast failure after the container has built the object.
         if (typeof(BaseJobElementExecutor).IsAssignableFrom(jobElementExecutorType))
         {
            var jobElementExecutor = (BaseJobElementExecutor)_container.Resolve(jobElementExecutorType);

            return jobElementExecutor;
         }
         else { throw new ApplicationException($"Incorrect type for job element executor. The type {jobElementExecutorType} does not inherit from {typeof(BaseJobElementExecutor)}"); }
      }
   }
}
