/*
 * Reads a bitmap graphic job element from JSON into an existing element. Populate clears the
 * element's execution sequences, fills it from the JSON object while the device controller
 * converter is added, and returns an empty metadata list. CacheBitmapHolder separately fills the
 * cached bitmap holder from the BitmapHolder token.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Common;
using Prism.Ioc;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.Serialization;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement.Serialization
{
    internal class MarkableBitmapGraphicJsonJobElementConverter : BaseJsonJobElementConverter
    {
        public override void Serialize(JsonWriter writer, object value, JsonSerializer serializer) {
            throw new System.NotImplementedException();
        }

        public override IList<Metadata> Populate(JObject jObject, JobElementHolder jobElementHolder, bool isFreshJobElement, JsonSerializer serializer) {
            var markableBitmapGraphic = (BaseMarkableBitmapGraphic)jobElementHolder.JobElement;

            // Cleared first, so that populating does not add sequences onto ones already on the
            // element.
            markableBitmapGraphic.ExecutionSequences.Clear();

            // The converter is added only around this populate and removed right after it, so it
            // affects only this call.
            serializer.Converters.Add(DeviceControllerJsonConverter);
            serializer.Populate(jObject.CreateReader(), markableBitmapGraphic);
            serializer.Converters.Remove(DeviceControllerJsonConverter);

            return new List<Metadata>();
        }

        internal void CacheBitmapHolder(JObject jObject, BaseMarkableBitmapGraphic bitmapGraphic, JsonSerializer serializer) {
            // A JSON null BitmapHolder leaves the cached holder untouched. Otherwise its values
            // are populated into the existing cached holder object.
            if(jObject["BitmapHolder"].ToObject<object>() != null)
                serializer.Populate(jObject["BitmapHolder"].CreateReader(), bitmapGraphic.CachedBitmapHolder);
        }
    }
}
