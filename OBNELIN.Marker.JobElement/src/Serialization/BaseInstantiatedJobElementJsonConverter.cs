/*
 * Abstract base for Newtonsoft.Json converters that adds nothing to JsonConverter except refusing
 * to write.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Device.Serialization;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement.Serialization {
  /// <summary>
  /// Declares no members beyond those of JsonConverter.
  /// </summary>
  internal abstract class BaseInstantiatedJobElementJsonConverter : JsonConverter {

    /// <summary>
    /// Serializing through a subclass that does not override this throws NotSupportedException.
    /// </summary>
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new System.NotSupportedException();
  }
}
