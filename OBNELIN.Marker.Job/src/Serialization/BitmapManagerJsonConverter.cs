/*
 * Writes an IBitmapManager as a plain dictionary that maps each key to a tuple of its bitmap's
 * Path and IsEmbedded flag. Reading is not supported: CanRead is false and ReadJson throws.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.Job.Serialization
{
  class BitmapManagerJsonConverter : JsonConverter
  {
    public override bool CanRead { get { return false; } }
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      // The nested serializer reuses the contract resolver and every converter except this type,
      // so no instance of this converter runs inside the nested call. No other serializer setting
      // is carried over.
      var settings = new JsonSerializerSettings
      {
        ContractResolver = serializer.ContractResolver,
        Converters = serializer.Converters.Where(x => !(x is BitmapManagerJsonConverter)).ToList()
      };
      var bitmapManager = value as IBitmapManager;
      if (bitmapManager == null) return;
      var jsonSerializer = JsonSerializer.Create(settings);
      var bitmapMap = bitmapManager.BitmapMap.ToDictionary(x => x.Key, x => Tuple.Create(x.Value.Path, x.Value.IsEmbedded));
      jsonSerializer.Serialize(writer, bitmapMap);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      throw new NotSupportedException();
    }

    public override bool CanConvert(Type objectType)
    {
      return typeof(IBitmapManager).IsAssignableFrom(objectType);
    }
  }
}
