/*
 * Reads a laser profile from JSON and maps two legacy property names onto their simmer
 * counterparts. CanWrite is false, so writing uses default serialization.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.Marker.Device.Serialization
{
    public class LaserProfileJsonConverter : JsonConverter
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
        /// existingValue is ignored and a new LaserProfile is filled each time. Populating the root
        /// object does not consult converters, so this call does not recurse.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            LaserProfile result = new LaserProfile();
            JObject jObject = JObject.Load(reader);
            serializer.Populate(jObject.CreateReader(), result);

            #region Backward compatibility of old json format

            // The legacy keys are applied after Populate, so when an old key and its new key are
            // both present, the old key's value wins.
            if (jObject.ContainsKey("SecondaryPowerTargetOnlyWhileMarking")) result.SimmerOnlyWhileMarking = jObject["SecondaryPowerTargetOnlyWhileMarking"].ToObject<bool>();
            if (jObject.ContainsKey("SecondaryPowerTargetActivationDelay")) result.SimmerActivationDelay = jObject["SecondaryPowerTargetActivationDelay"].ToObject<double>();

            #endregion

            return result;
        }

        /// <summary>
        /// Matches the exact type only, so subclasses of LaserProfile are not handled.
        /// </summary>
        public override bool CanConvert(Type objectType) => typeof(LaserProfile) == objectType;

        #endregion
    }
}
