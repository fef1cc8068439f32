/*
 * Creates objects through the Unity container. PluginFactory resolves a plugin type and copies
 * onto it the display metadata and base type that PluginBuilder recorded in the reverse map, so
 * only types present in that map can be created. The two smaller factories resolve a stroke font,
 * which then imports a font file, and one of two vector graphic path types.
 */
using Metadata = OBNELIN.Marker.Common.Metadata;

using OBNELIN.Marker.Plugin;
using System;
using System.Collections.Generic;
using Unity;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.Builder
{
    /// <summary>
    /// Depends on the reverse map that PluginBuilder.Build registered in the container, passed in
    /// here through the constructor.
    /// </summary>
    internal class PluginFactory
    {
        private readonly IUnityContainer _container;
        private readonly IDictionary<Type, (Metadata, Type)> _pluginTypeReverseMap;

        /// <summary>
        /// Build PluginFactory
        /// </summary>
        /// <param name="container">Container to inject into BaseJob, BaseJobElement and BasePlugin.</param>
        /// <param name="pluginTypeReverseMap">Map of all available plugins</param>
        public PluginFactory(IUnityContainer container, IDictionary<Type, (Metadata, Type)> pluginTypeReverseMap)
        {
            _container = container;
            _pluginTypeReverseMap = pluginTypeReverseMap;
        }

        /// <summary>
        /// Build the plugin of the indicated type.
        /// Args[0] : Plugin type
        /// </summary>
        /// <param name="pluginType">Plugin type</param>
        /// <returns>Plugin instance (ex. Camera, Scenem Tool...)</returns>
        /// <exception cref="KeyNotFoundException"></exception>
        public BasePlugin Create(Type pluginType)
        {
            // A type registered only by its key string, without metadata, has no entry in the
            // reverse map and is refused here as well.
            if (!_pluginTypeReverseMap.ContainsKey(pluginType))
                throw new KeyNotFoundException(string.Format("There is no plugin with the type {0}. Make sure you have the correct assembly file in the plugin directory.", pluginType));

            // The container builds the instance and supplies its dependencies; the cast throws if
            // the type does not derive from BasePlugin.
            var plugin = (BasePlugin)_container.Resolve(pluginType);

            // Label, description, icon folder and icon are copied from the stored metadata onto
            // the PluginMetadata object that the new plugin exposes.
            var meta = _pluginTypeReverseMap[pluginType].Item1;
            plugin.PluginMetadata.ShortLabel = meta.ShortLabel;
            plugin.PluginMetadata.Description = meta.Description;
            plugin.PluginMetadata.MasterIconFolder = meta.MasterIconFolder;
            plugin.PluginMetadata.Icon = meta.Icon;
            // Uses the same "Namespace.Type, AssemblyName" key format as PluginBuilder, so the key
            // can be used to look the type up in the string map.
            plugin.PluginMetadata.Type = pluginType.FullName + ", " + pluginType.Assembly.GetName().Name;

            // The second item is the base type under which the plugin was filed; its full name
            // becomes SourceType.
            var sourceType = _pluginTypeReverseMap[pluginType].Item2;
            plugin.PluginMetadata.SourceType = sourceType.FullName;

            return plugin;
        }
    }

    internal class StrokeFontFactory
    {
        private readonly IUnityContainer _container;

        public StrokeFontFactory(IUnityContainer container)
        {
            _container = container;
        }

        internal VectorGraphicElement.StrokeFont Create(string name, string fontPath, string fileEnding)
        {
            // The font is resolved from the container first, and ImportWmf then fills it from the
            // given name, path and file ending.
            var strokeFont = _container.Resolve<VectorGraphicElement.StrokeFont>();
            strokeFont.ImportWmf(name, fontPath, fileEnding);
            return strokeFont;
        }
    }

    internal class VectorGraphicPathFactory
    {
        private readonly IUnityContainer _container;

        public VectorGraphicPathFactory(IUnityContainer container)
        {
            _container = container;
        }

        internal VectorGraphicElement.VectorGraphicPath Create(bool isNonJump = false)
        {
            VectorGraphicElement.VectorGraphicPath vectorGraphicPath;
            // With isNonJump true the non-jump path type is resolved; the default false gives the
            // ordinary internal path.
            if (isNonJump) vectorGraphicPath = _container.Resolve<VectorGraphicElement.InternalNonJumpVectorGraphicPath>();
            else vectorGraphicPath = _container.Resolve<VectorGraphicElement.InternalVectorGraphicPath>();
            return vectorGraphicPath;
        }
    }
}
