/*
 * Base for job element converters that are called directly with a writer or a JObject rather than
 * through a serializer's converter list: subclasses write an object out, or fill a holder and
 * return metadata. Each instance resolves a device controller converter at construction for
 * subclasses to use.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.Serialization;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement.Serialization {
  internal abstract class BaseJsonJobElementConverter {
    protected DeviceControllerJsonConverter DeviceControllerJsonConverter { get; private set; }

    protected BaseJsonJobElementConverter() {
      DeviceControllerJsonConverter = InstanceResolver.Create<DeviceControllerJsonConverter>();
    }

    public abstract void Serialize(JsonWriter writer, object value, JsonSerializer serializer);
    public abstract IList<Metadata> Populate(JObject jobElementHolderObject, JobElementHolder jobElementHolder, bool isFreshJobElement, JsonSerializer serializer);
  }

}
