/*
 * Registers each plugin type listed under BaseJobDefinitionConverter in the plugin map as a named
 * container registration of that base type, so several converters can be registered side by side.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Common;
using Unity;
using Unity.Lifetime;

namespace OBNELIN.Marker.Builder
{
   internal class JobDefinitionConverterBuilder : ISubBuilder
   {
      private readonly IDictionary<Type, IDictionary<Type, Metadata>> _pluginInterfaceTypeMap;

      public JobDefinitionConverterBuilder(IDictionary<Type, IDictionary<Type, Metadata>> pluginInterfaceTypeMap)
      {
         _pluginInterfaceTypeMap = pluginInterfaceTypeMap;
      }

      public void Build(IUnityContainer unityContainer)
      {
         // When the map has no converter entry, Build registers nothing.
         if (_pluginInterfaceTypeMap.ContainsKey(typeof(BaseJobDefinitionConverter)))
         {
            var jobDefinitionConverterTypes = _pluginInterfaceTypeMap[typeof(BaseJobDefinitionConverter)].Keys;

            foreach (var jobDefinitionConverterType in jobDefinitionConverterTypes)
               unityContainer.RegisterType(typeof(BaseJobDefinitionConverter), jobDefinitionConverterType, jobDefinitionConverterType.ToString(), new ContainerControlledLifetimeManager());
         }
      }
   }
}
