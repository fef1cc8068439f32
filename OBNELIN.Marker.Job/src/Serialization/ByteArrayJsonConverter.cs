using System;
using Newtonsoft.Json;

namespace OBNELIN.Marker.Job.Serialization
{
  /// <summary>
  /// Byte arrays are always written and read back as null, so raw bytes never reach the job
  /// file.
  /// </summary>
  internal class ByteArrayJsonConverter : JsonConverter
  {
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      writer.WriteNull();
    }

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
