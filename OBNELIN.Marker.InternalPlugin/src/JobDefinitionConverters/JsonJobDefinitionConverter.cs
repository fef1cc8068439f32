using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Serialization;
using OBNELIN.Marker.JobElement.Serialization;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using System.Windows.Controls;

namespace OBNELIN.Marker.InternalPlugin.JobDefinitionConverters
{
    /// <summary>
    /// Saves and loads jobs as .rg files: the job definition as indented JSON, written and read
    /// through the job definition converter, the job element converters and their contract
    /// resolver. Bitmaps are referred to by path and loaded again from there.
    /// </summary>
    [PluginMetadata("OBROTOR job", "Job file in the OBROTOR JSON format")]
    public class JsonJobDefinitionConverter : BaseJobDefinitionConverter
    {
        private JsonConverter[] _jsonConverters;
        private Func<IReferenceResolver> _jsonReferenceResolverFactory;
        private JobDefinitionJsonContractResolver _contractResolver;

        /// <summary>
        /// The job version this converter writes; files of an older version are upgraded when
        /// they are read.
        /// </summary>
        protected virtual Version JobDefinitionVersion => new Version(1, 0, 2);

        public JsonJobDefinitionConverter()
        {
            SerializationType = "rg";
            SerializationLabel = "OBROTOR";
            SerializationVersion = 1;
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            // The job definition converter comes first, then the converters that create the job
            // elements, then the common ones.
            JsonConverter[] jsonConverters = InstanceResolver.Create<JsonConverter[]>();
            BaseFreshJobElementJsonConverter[] freshJsonConverters = InstanceResolver.Create<BaseFreshJobElementJsonConverter[]>();
            _jsonConverters = new JsonConverter[] { InstanceResolver.Create<JobDefinitionJsonConverter>() }
                .Concat(freshJsonConverters).Concat(jsonConverters).ToArray();
            _jsonReferenceResolverFactory = InstanceResolver.Create<Func<IReferenceResolver>>();
            _contractResolver = InstanceResolver.Create<JobDefinitionJsonContractResolver>();
        }

        private JsonSerializer CreateSerializer(IDictionary<object, IList<object>> missingDevicesMap)
            => JsonSerializer.Create(new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ContractResolver = _contractResolver,
                Converters = _jsonConverters,
                ReferenceResolverProvider = _jsonReferenceResolverFactory,
                // Missing devices and port mappings of the job elements are collected here.
                Context = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.All, missingDevicesMap)
            });

        protected override void WriteJobDefinitionVersion(JobDefinition jobDefinition)
        {
            jobDefinition.Version = JobDefinitionVersion;
        }

        public override void Serialize(JobDefinition jobDefinition, Stream targetStream)
        {
            // The writer leaves the target stream open, so the caller keeps ownership of it.
            using (var writer = new StreamWriter(targetStream, new UTF8Encoding(false), 1024, true))
            {
                CreateSerializer(null).Serialize(writer, (jobDefinition, (IDictionary<int, Tuple<string, bool>>)null, (IList<Metadata>)null, (IDictionary<object, IList<object>>)null));
            }
        }

        public override LoadJobDefinitionResult Deserialize(Stream sourceStream)
        {
            var missingDevicesMap = new Dictionary<object, IList<object>>();
            (JobDefinition JobDefinition, IDictionary<int, Tuple<string, bool>> BitmapMap, IList<Metadata> MissingJobElements, IDictionary<object, IList<object>> ReferenceMap) loaded;
            using (var reader = new StreamReader(sourceStream, Encoding.UTF8, true, 1024, true))
            using (var jsonReader = new JsonTextReader(reader))
            {
                loaded = CreateSerializer(missingDevicesMap).Deserialize<(JobDefinition, IDictionary<int, Tuple<string, bool>>, IList<Metadata>, IDictionary<object, IList<object>>)>(jsonReader);
            }

            var result = new LoadJobDefinitionResult { JobDefinition = loaded.JobDefinition };
            result.MissingJobElements = loaded.MissingJobElements ?? result.MissingJobElements;
            foreach (var entry in loaded.ReferenceMap ?? new Dictionary<object, IList<object>>())
                missingDevicesMap[entry.Key] = entry.Value;
            result.MissingDeviceControllerAndPortmappingsMap = missingDevicesMap;

            // Bitmaps are loaded again from their paths under the resource ids the job elements
            // refer to; those whose file is gone are reported.
            var bitmapManager = loaded.JobDefinition.BitmapManager;
            foreach (var bitmap in loaded.BitmapMap ?? new Dictionary<int, Tuple<string, bool>>())
            {
                if (!File.Exists(bitmap.Value.Item1))
                {
                    result.MissingBitmaps.Add(bitmap.Value.Item1);
                    continue;
                }
                var resourceID = bitmap.Value.Item2 ? bitmapManager.LoadFromFileAndEmbed(bitmap.Value.Item1, false) : bitmapManager.LoadFromFile(bitmap.Value.Item1, false);
                if (resourceID != bitmap.Key)
                    bitmapManager.MoveResource(resourceID, bitmap.Key);
            }

            return result;
        }

        /// <summary>
        /// The major number of the job version stored in the file, empty when it holds none. The
        /// stream is set back to its start when it can seek.
        /// </summary>
        public override string ReadSerializationVersion(Stream sourceStream)
        {
            try
            {
                using (var reader = new StreamReader(sourceStream, Encoding.UTF8, true, 1024, true))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    var version = JObject.Load(jsonReader)["Version"];
                    if (version == null || version.Type == JTokenType.Null)
                        return string.Empty;
                    return version.Type == JTokenType.Object ? version["Major"].ToString() : Version.Parse(version.ToString()).Major.ToString();
                }
            }
            catch (JsonException)
            {
                return string.Empty;
            }
            finally
            {
                if (sourceStream.CanSeek)
                    sourceStream.Position = 0;
            }
        }

        public override void Initialize()
        {
        }

        protected override Control DoShowUI(string id) => null;

        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
        }
    }
}
