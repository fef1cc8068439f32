/*
 * Reads and writes text generators by concrete type. On reading, the Type value selects one of
 * four generator classes, the caller's serializer fills in the instance, and incremental
 * generators are then reset or given a GetNextValue call. On writing, incremental generators get a
 * GetNextValue call first, and the value is serialized on one line without this converter.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common.TextGenerator;

namespace OBNELIN.Marker.Job.Serialization
{
    class TextGeneratorJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is BaseIncrementalTextGenerator textGenerator)
            {
                // This runs before serialization, so anything GetNextValue changes in the
                // generator ends up in the written JSON.
                textGenerator.GetNextValue(true, false, null);
            }

            // Leaving this converter out of the copied list keeps the nested Serialize from
            // entering WriteJson again; Formatting.None keeps the output on one line.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                ContractResolver = serializer.ContractResolver,
                Converters = serializer.Converters.Where(x => x is not TextGeneratorJsonConverter).ToList()
            };

            JsonSerializer ser = JsonSerializer.Create(settings);
            ser.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject jObject = JObject.Load(reader);
            // Type is required and is read without the caller's serializer.
            TextGeneratorType textGeneratorType = jObject["Type"].ToObject<TextGeneratorType>();

            BaseTextGenerator generator = null;
            // A Type value outside these four cases leaves generator null, so nothing is populated
            // and null is returned.
            switch (textGeneratorType)
            {
                case TextGeneratorType.File:
                    generator = new FileTextGenerator();
                    break;

                case TextGeneratorType.Date:
                    generator = new DateTextGenerator();
                    break;

                case TextGeneratorType.IncrementalText:
                    generator = new IncrementalNumber();
                    break;

                case TextGeneratorType.CustomText:
                    generator = new CustomTextGenerator();
                    break;
            }

            if (generator is not null) serializer.Populate(jObject.CreateReader(), generator);

            if (generator is BaseIncrementalTextGenerator iTextGenerator)
            {
                // LayerExecution generators have their counter reset; every other incremental
                // generator gets GetNextValue with a fresh Guid, whereas writing passes null.
                if (iTextGenerator.ResetType is IncrementalTextResetType.LayerExecution)
                    iTextGenerator.ResetCounter();

                else
                    iTextGenerator.GetNextValue(true, false, Guid.NewGuid());
            }

            return generator;
        }

        public override bool CanConvert(Type objectType)
        {
            // Accepts the base class and all subclasses, so properties typed as a concrete
            // generator are read here too.
            return typeof(BaseTextGenerator).IsAssignableFrom(objectType);
        }
    }
}
