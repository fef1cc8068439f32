/*
 * Defines a vector graphic job element with empty content building, initialization and UI hooks.
 * Its constructor stamps the plugin metadata with this class's own type string and with
 * BaseMarkableVectorGraphic as the source type.
 */
using System;
using System.Windows.Controls;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement.Plugin
{
    [PluginMetadata("Generic vector graphic job element", "Dummy vector graphic jobElement to wrap a split vector graphic jobElement.")]
    internal class GenericVectorGraphicJobElement : BaseMarkablePersistentVectorGraphic
    {
        public GenericVectorGraphicJobElement()
        {
            Type type = GetType();
            // Builds the type string from the full type name, a comma and the assembly's simple
            // name. For a class N.C in assembly A this gives "N.C, A", with no version or culture
            // part.
            PluginMetadata.Type = type.FullName + ", " + type.Assembly.GetName().Name;
            PluginMetadata.SourceType = typeof(BaseMarkableVectorGraphic).FullName;
        }

        protected override void BuildContent()
        {
        }

        public override void Initialize()
        {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return null;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }

        /// <summary>
        /// Imports nothing and reports an empty string as the result.
        /// </summary>
        public override string ImportVectorGraphic(ImportSettings settings) => "";

        public override ImportSettings GetImportSettings() => throw new NotImplementedException();
    }
}
