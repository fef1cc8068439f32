/*
 * Base for JSON converters that only read: each instance resolves its own job element manager when
 * constructed, and writing through any subclass throws NotSupportedException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement.Serialization {
  internal abstract class BaseFreshJobElementJsonConverter : JsonConverter {
    protected IJobElementManager JobElementManager { get; private set; }

    protected BaseFreshJobElementJsonConverter() {
      JobElementManager = InstanceResolver.Create<IJobElementManager>();
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new System.NotSupportedException();
  }
}
