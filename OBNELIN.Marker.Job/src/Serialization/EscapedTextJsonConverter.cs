/*
 * Reads EscapedText objects by running the Text property through Regex.Unescape and then
 * populating a new instance with the result. Writing is not supported.
 */
using System;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using OBNELIN.Marker.Common;
using Newtonsoft.Json.Linq;

namespace OBNELIN.Marker.Job.Serialization
{
  class EscapedTextJsonConverter : JsonConverter
  {
    public override bool CanWrite { get { return false; } }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      if (reader.TokenType == JsonToken.Null) return null;
      var target = new EscapedText();
      var jObject = JObject.Load(reader);
      // For example, a stored Text holding a backslash followed by n becomes a real newline before
      // Populate assigns it.
      jObject["Text"] = Regex.Unescape(jObject["Text"].ToObject<string>());
      serializer.Populate(jObject.CreateReader(), target);
      return target;
    }
    
    public override bool CanConvert(Type objectType)
    {
      return typeof(EscapedText).IsAssignableFrom(objectType);
    }
  }
}
