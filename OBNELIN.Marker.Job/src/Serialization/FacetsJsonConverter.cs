/*
 * Serializes a list of Facet triangles as one flat JSON number array and rebuilds the list from
 * it. Each facet contributes nine numbers: x, y and z of Point0, Point1 and Point2, written with
 * three decimals in invariant culture. The array always begins with a 0, which the reader skips by
 * starting at index 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.VectorGraphicElement.Solid;

namespace OBNELIN.Marker.Job.Serialization;

internal class FacetsJsonConverter : JsonConverter
{
  public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
  {
    var facets = (IList<Facet>)value;
    // Every coordinate is followed by a comma. One facet (0,0,0),(1,0,0),(0,1,0) gives
    // [0,0.000,0.000,0.000,1.000,0.000,0.000,0.000,1.000,0.000] once the trailing comma is
    // removed.
    var sb = new StringBuilder("[0,");
    foreach (var item in facets)
    {
      sb.Append(item.Point0.x.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point0.y.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point0.z.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point1.x.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point1.y.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point1.z.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point2.x.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point2.y.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
      sb.Append(item.Point2.z.ToString("F3", CultureInfo.InvariantCulture));
      sb.Append(',');
    }
    // Drops the final comma. With no facets this leaves "[0", which becomes [0], and reading that
    // adds nothing.
    sb.Remove(sb.Length - 1, 1);
    sb.Append(']');
    writer.WriteRawValue(sb.ToString());
  }

  public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
  {
    if (reader.TokenType == JsonToken.Null) return null;
    var jArray = JArray.Load(reader);
    var deserializedArray = jArray.ToObject<IList<double>>();
    // Facets are appended to the list the serializer passes in, not to a new list, so
    // existingValue must already be a list.
    var target = (IList<Facet>)existingValue;
    // Steps nine values at a time from index 1. For [0 followed by 18 numbers], i takes the values
    // 1 and 10, which produces two facets.
    for (var i = 1; i < deserializedArray.Count; i += 9)
    {
      target.Add(new Facet(
        new dvec3(deserializedArray[i + 0], deserializedArray[i + 1], deserializedArray[i + 2]),
        new dvec3(deserializedArray[i + 3], deserializedArray[i + 4], deserializedArray[i + 5]),
        new dvec3(deserializedArray[i + 6], deserializedArray[i + 7], deserializedArray[i + 8])));
    }
    return target;
  }

  public override bool CanConvert(Type objectType) => typeof(IList<Facet>).IsAssignableFrom(objectType);
}
