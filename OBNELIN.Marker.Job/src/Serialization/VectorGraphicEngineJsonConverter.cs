/*
 * Rebuilds a VectorGraphicEngine from JSON by walking the layers, each layer's paths and each
 * path's commands by hand and adding them through the insert methods of the engine, layer and
 * path. Populate then fills the engine's remaining properties. A layer with FontInformation
 * becomes a text layer, otherwise a plain layer. Commands go through the caller's serializer, so a
 * converter registered for BaseMetafileCommand can choose their types. Data lacking
 * ExecutionSequences has PenNumber copied from the JSON.
 */
using System;
using Newtonsoft.Json;
using OBNELIN.Marker.VectorGraphicElement;
using System.Linq;
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.Job.Serialization
{
    [UsedImplicitly]
    class VectorGraphicEngineJsonConverter : JsonConverter
    {
        readonly Func<VectorGraphicEngine> _vectorGraphicEngineFactory;

        public VectorGraphicEngineJsonConverter(Func<VectorGraphicEngine> vectorGraphicEngineFactory)
        {
            _vectorGraphicEngineFactory = vectorGraphicEngineFactory;
        }
        
        public override bool CanWrite
            => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            // The factory's execution sequences are cleared so that the final Populate, which adds
            // to existing collections under Json.NET's default handling, does not mix them with
            // those from the JSON.
            VectorGraphicEngine engine = _vectorGraphicEngineFactory();
            engine.ExecutionSequences.Clear();
          
            JObject obj = JObject.Load(reader);

            // Layers is optional; without it no layers are inserted here.
            if (obj["Layers"] is not null)
            {
                List<JToken> internalLayers = obj["Layers"].Children().ToList();
                foreach (JToken layer in internalLayers)
                {
                    // The presence of FontInformation, not a type tag, decides which layer class
                    // is deserialized.
                    VectorGraphicLayer internalLayer = layer[nameof(InternalVectorGraphicTextLayer.FontInformation)] is null
                        ? serializer.Deserialize<InternalVectorGraphicLayer>(layer.CreateReader())
                        : serializer.Deserialize<InternalVectorGraphicTextLayer>(layer.CreateReader());

                    if (layer[nameof(VectorGraphicLayer.Paths)] is not null)
                    {
                        List<JToken> paths = layer[nameof(VectorGraphicLayer.Paths)].Children().ToList();

                        foreach (JToken path in paths)
                        {
                            VectorGraphicPath internalPath = serializer.Deserialize<InternalVectorGraphicPath>(path.CreateReader());

                            if (path[nameof(VectorGraphicPath.Commands)] is not null)
                            {
                                List<JToken> commands = path[nameof(VectorGraphicPath.Commands)].Children().ToList();

                                // Each command is appended at index Commands.Count, so JSON order
                                // is kept.
                                foreach (JToken command in commands)
                                {
                                    BaseMetafileCommand internalCommand = serializer.Deserialize<BaseMetafileCommand>(command.CreateReader());
                                    internalPath.InsertMetafileCommand(internalPath.Commands.Count, internalCommand);
                                }
                            }

                            // A path without ExecutionSequences is read as older data, and
                            // PenNumber must then be present; a JSON null gives a null pen number.
                            if (path[nameof(VectorGraphicPath.ExecutionSequences)] is null)
                                internalPath.PenNumber = path[nameof(VectorGraphicPath.PenNumber)].ToObject<int?>(serializer); //old data version deserialization

                            // Appends at the current path count, keeping the JSON order of paths
                            // within the layer.
                            internalLayer.InsertPath(internalLayer.Paths.Count, internalPath);
                        }
                    }

                    // The same older-data rule applies to layers, with PenNumber required when
                    // ExecutionSequences is missing.
                    if (layer[nameof(VectorGraphicLayer.ExecutionSequences)] is null)
                        internalLayer.PenNumber = layer[nameof(VectorGraphicPath.PenNumber)].ToObject<int?>(serializer); //old data version deserialization

                    engine.InsertLayer(engine.Layers.Count, internalLayer);
                }
            }

            // Populate runs after all layers are inserted and fills the engine's other properties
            // from the same object.
            serializer.Populate(obj.CreateReader(), engine);
            return engine;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(VectorGraphicEngine).IsAssignableFrom(objectType);
        }
    }
}
