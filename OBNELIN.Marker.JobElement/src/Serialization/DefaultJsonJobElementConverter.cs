/*
 * Read-only job element converter: Populate fills the holder's existing job element from the
 * JObject using the caller's serializer, and Serialize throws NotSupportedException.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Device.Serialization;

namespace OBNELIN.Marker.JobElement.Serialization {
  internal class DefaultJsonJobElementConverter : BaseJsonJobElementConverter {
    public override void Serialize(JsonWriter writer, object value, JsonSerializer serializer) {
      throw new NotSupportedException();
    }

    public override System.Collections.Generic.IList<Metadata> Populate(JObject jObject, JobElementHolder jobElementHolder, bool isFreshJobElement, JsonSerializer serializer) {

      // Add custom converter for device controller
      serializer.Converters.Add(DeviceControllerJsonConverter);

      // The device controller converter is registered on the passed serializer only for this call
      // and removed right after it; the returned metadata list is always empty.
      serializer.Populate(jObject.CreateReader(), jobElementHolder.JobElement);

      // Remove custom converter for device controller
      serializer.Converters.Remove(DeviceControllerJsonConverter);

      return new System.Collections.Generic.List<Metadata>();
    }
  }
}
