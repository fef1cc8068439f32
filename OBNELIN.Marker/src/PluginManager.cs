/*
 * Keeps a map from plugin base types to their implementing types and metadata, taken from
 * InstanceResolver at construction. GetPluginMap returns a copy of the outer map with built-in
 * element types removed. VerifyMetadataCategory checks whether a metadata's source type resolves
 * in a category type's assembly.
 */
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker
{
    internal class PluginManager : IPluginManager
    {
        private IDictionary<Type, IDictionary<Type, Metadata>> _pluginInterfaceTypeMap;

        public PluginManager()
        {
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            _pluginInterfaceTypeMap = InstanceResolver.Create<IDictionary<Type, IDictionary<Type, Metadata>>>();
        }

        public IDictionary<Type, IDictionary<Type, Metadata>> GetPluginMap()
        {
            IDictionary<Type, IDictionary<Type, Metadata>> pluginNames = new Dictionary<Type, IDictionary<Type, Metadata>>(_pluginInterfaceTypeMap);
            // The indexer throws if any of these three base types is not a key; removing an absent
            // inner entry just returns false.
            pluginNames[typeof(BaseLoopFlow)].Remove(typeof(RootJobElement));
            pluginNames[typeof(BaseLoopFlow)].Remove(typeof(GenericFlowJobElement));
            pluginNames[typeof(BaseLoopFlow)].Remove(typeof(JobMasterFlowJobElement));
            pluginNames[typeof(BaseMarkableVectorGraphic)].Remove(typeof(GenericVectorGraphicJobElement));
            pluginNames[typeof(BaseMarkableVectorGraphic)].Remove(typeof(HomePositionJobElement));
            pluginNames[typeof(BaseAutomationJobElement)].Remove(typeof(InProgressAutomation));
            pluginNames[typeof(BaseAutomationJobElement)].Remove(typeof(JobSettingsAutomation));
            // Drops the whole mark-on-the-fly category rather than single types.
            pluginNames.Remove(typeof(BaseMarkOnTheFlyJobElement));
            return pluginNames;
        }

        public bool VerifyMetadataCategory(Metadata metadata, Type categoryType)
        {
            string assemblyName = categoryType.Assembly.GetName().Name;
            // SourceType "A.B" with assembly "C" gives "A.B, C"; Type.GetType returns null instead
            // of throwing when no such type loads.
            Type classReference = Type.GetType($"{metadata.SourceType}, {assemblyName}");
            return classReference != null; 
        }
    }
}
