/*
 * Deserializes a bitmap graphic job element into an instance the caller already holds, instead of
 * creating a new one. The serializer's context carries a holder and a bitmap lookup; the JSON
 * fills the holder's element, and the element's cached bitmap is then taken from the lookup. This
 * converter does not write.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement.Serialization
{
  internal class InstantiatedMarkableBitmapGraphicJsonConverter : BaseInstantiatedJobElementJsonConverter
  {
    private readonly MarkableBitmapGraphicJsonJobElementConverter
      _markableBitmapGraphicJsonJobElementConverter;

    public InstantiatedMarkableBitmapGraphicJsonConverter(MarkableBitmapGraphicJsonJobElementConverter
      markableBitmapGraphicJsonJobElementConverter)
    {
      _markableBitmapGraphicJsonJobElementConverter = markableBitmapGraphicJsonJobElementConverter;
    }

    /// <summary>
    /// Returning false makes Json.NET serialize these elements without this converter.
    /// </summary>
    public override bool CanWrite => false;

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
      JsonSerializer serializer)
    {
      if (reader.TokenType == JsonToken.Null)
        return null;
      var jObject = JObject.Load(reader);
      // The caller must put exactly this tuple type in the serializer's streaming context, or this
      // cast throws.
      var tuple =
        (ValueTuple<JobElementHolder, IDictionary<BaseMarkableBitmapGraphic, SKBitmap>>) serializer
          .Context.Context;
      var jobElementHolder = tuple.Item1;
      var jobElement = (BaseMarkableBitmapGraphic) jobElementHolder.JobElement;
      _markableBitmapGraphicJsonJobElementConverter.Populate(jObject, jobElementHolder, false,
        serializer);
      _markableBitmapGraphicJsonJobElementConverter.CacheBitmapHolder(jObject, jobElement,
        serializer);
      // This assignment runs after CacheBitmapHolder, so the dictionary's bitmap replaces any
      // Bitmap that call set. A missing key makes the indexer throw.
      jobElement.CachedBitmapHolder.Bitmap = tuple.Item2[jobElement];
      // The holder's element is returned and existingValue is ignored.
      return jobElementHolder.JobElement;
    }

    public override bool CanConvert(Type objectType)
    {
      return typeof(BaseMarkableBitmapGraphic).IsAssignableFrom(objectType);
    }
  }
}
