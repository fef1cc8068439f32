/*
 * A Json.NET converter that only writes PointF values, as an object with X then Y. Because CanRead
 * is false, reading is left to Json.NET's own handling.
 */
using System;
using System.Drawing;
using Newtonsoft.Json;

namespace OBNELIN.ScanfieldManager
{
    /// <summary>
    /// Writes a PointF as { "X": x, "Y": y }, the shape the default handling reads back.
    /// </summary>
    public class PointFJsonConverter : JsonConverter
    {
        /// <summary>
        /// Json.NET does not call ReadJson when this is false, so the throwing ReadJson is reached
        /// only by a direct call.
        /// </summary>
        public override bool CanRead => false;

        /// <summary>
        /// Only PointF itself matches; every other type goes to the serializer's usual handling.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(PointF);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var point = (PointF)value;
            writer.WriteStartObject();
            writer.WritePropertyName(nameof(PointF.X));
            writer.WriteValue(point.X);
            writer.WritePropertyName(nameof(PointF.Y));
            writer.WriteValue(point.Y);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => throw new NotSupportedException();
    }
}
