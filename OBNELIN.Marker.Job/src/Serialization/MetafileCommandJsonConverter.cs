/*
 * Turns a JSON object into a concrete BaseMetafileCommand subtype. The CommandType string names
 * the type, which is looked up in the assembly holding BaseMetafileCommand. The injected factory
 * creates the instance, and the caller's serializer fills in its properties. Only reading is
 * supported, since CanWrite is false.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.Job.Serialization
{
    [UsedImplicitly]
    class MetafileCommandJsonConverter : JsonConverter
    {
        /// <summary>
        /// Builds an empty command for a resolved type; together with the assembly name it is the
        /// only state the converter keeps.
        /// </summary>
        readonly Func<Type, BaseMetafileCommand> _metafileCommandFactory;
        readonly string _assemblyName;

        public MetafileCommandJsonConverter(Func<Type, BaseMetafileCommand> metafileCommandFactory)
        {
            _metafileCommandFactory = metafileCommandFactory;
            // The simple assembly name is appended to CommandType so Type.GetType searches that
            // assembly, e.g. a CommandType of "Ns.LineCommand" becomes "Ns.LineCommand, " followed
            // by this name.
            _assemblyName = typeof(BaseMetafileCommand).Assembly.GetName().Name;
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
            
            JObject jObject = JObject.Load(reader);

            // The object must carry CommandType, since a missing key makes the indexer return null
            // before ToObject is called; a name that resolves to no type reaches the factory as
            // null.
            Type commandType = System.Type.GetType(jObject["CommandType"].ToObject<string>() + ", " + _assemblyName);
            BaseMetafileCommand metafileCommand = _metafileCommandFactory(commandType);
            serializer.Populate(jObject.CreateReader(), metafileCommand);

            return metafileCommand;
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches the base class and every subclass, so any property typed as a command or a
            // derived command is read here.
            return typeof(BaseMetafileCommand).IsAssignableFrom(objectType);
        }
    }
}
