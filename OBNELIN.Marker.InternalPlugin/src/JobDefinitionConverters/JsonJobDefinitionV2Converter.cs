using System;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.InternalPlugin.JobDefinitionConverters
{
    /// <summary>
    /// The .rg format of version 2: the same JSON, with the job elements read one after the
    /// other under the job's master flow element; new jobs are stamped with version 2.
    /// </summary>
    [PluginMetadata("OBROTOR job V2", "Job file in the OBROTOR JSON format, version 2")]
    public class JsonJobDefinitionV2Converter : JsonJobDefinitionConverter
    {
        protected override Version JobDefinitionVersion => new Version(2, 0, 0);

        public JsonJobDefinitionV2Converter()
        {
            SerializationVersion = 2;
        }
    }
}
