using System;
using Newtonsoft.Json;

namespace OBNELIN.Marker.Job.Serialization
{
  /// <summary>
  /// Byte arrays are never written and always read back as null, so raw bytes never reach the job
  /// file.
  /// </summary>
  internal class ByteArrayJsonConverter : JsonConverter
  {
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      return null;
    }

    public override bool CanConvert(Type objectType)
    {
      return typeof(byte[]).IsAssignableFrom(objectType);
    }
  }
}
