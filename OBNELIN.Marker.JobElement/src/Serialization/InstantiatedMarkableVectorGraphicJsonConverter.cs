/*
 * Reads and writes vector graphic job elements. Reading fills the element already held in the
 * serializer context's holder instead of creating one. Writing hands off to the vector graphic
 * element converter while this converter is briefly taken out of the serializer's converter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement.Serialization
{
  internal class InstantiatedMarkableVectorGraphicJsonConverter : BaseInstantiatedJobElementJsonConverter
  {
    private readonly MarkableVectorGraphicJsonJobElementConverter
      _markableVectorGraphicJsonJobElementConverter;

    public InstantiatedMarkableVectorGraphicJsonConverter(MarkableVectorGraphicJsonJobElementConverter
      markableVectorGraphicJsonJobElementConverter)
    {
      _markableVectorGraphicJsonJobElementConverter = markableVectorGraphicJsonJobElementConverter;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      // This converter is removed first so that the delegated Serialize cannot resolve back to
      // this WriteJson and recurse. First throws if no such converter is registered.
      var jsonConverter = serializer.Converters.First(x =>
        x is InstantiatedMarkableVectorGraphicJsonConverter);
      serializer.Converters.Remove(jsonConverter);
      _markableVectorGraphicJsonJobElementConverter.Serialize(writer, value, serializer);
      // Add puts the converter back at the end of the list, so its position among the converters
      // can change.
      serializer.Converters.Add(jsonConverter);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
      JsonSerializer serializer)
    {
      if (reader.TokenType == JsonToken.Null)
        return null;
      var jObject = JObject.Load(reader);
      // Only Item1 is used here; the tuple's bitmap dictionary matters only to bitmap graphics.
      var jobElementHolder =
        ((ValueTuple<JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>>) serializer
          .Context.Context).Item1;
      _markableVectorGraphicJsonJobElementConverter.Populate(jObject, jobElementHolder, false,
        serializer);
      // The populated holder element is returned and existingValue is ignored.
      return jobElementHolder.JobElement;
    }

    public override bool CanConvert(Type objectType)
    {
      return typeof(BaseMarkableVectorGraphic).IsAssignableFrom(objectType);
    }
  }
}
