/*
 * Reads a mark-on-the-fly profile from JSON and accepts the legacy key ResponceTime for
 * ResponseTime. CanWrite is false, so writing uses default serialization.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Device.ScanController;

namespace OBNELIN.Marker.Device.Serialization
{
    internal class MarkOnTheFlyProfileConverter : JsonConverter
    {
        /******************************************************************************************/
        #region Properties
        /******************************************************************************************/

        public override bool CanWrite => false;

        #endregion
        /******************************************************************************************/
        #region Methods
        /******************************************************************************************/

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        /// <summary>
        /// A JSON null yields null. Otherwise a new MarkOnTheFlyProfile is populated from the
        /// loaded object, and existingValue is ignored.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            MarkOnTheFlyProfile result = new MarkOnTheFlyProfile();
            JObject jObject = JObject.Load(reader);
            serializer.Populate(jObject.CreateReader(), result);

            #region Backward compatibility of old json format

            // This is applied after Populate, so a ResponceTime value overrides a ResponseTime
            // value when both keys exist.
            if (jObject.ContainsKey("ResponceTime")) result.ResponseTime = jObject["ResponceTime"].ToObject<double>();

            #endregion

            return result;
        }

        /// <summary>
        /// Matches MarkOnTheFlyProfile itself, not derived types.
        /// </summary>
        public override bool CanConvert(Type objectType) => typeof(MarkOnTheFlyProfile) == objectType;

        #endregion
    }
}
