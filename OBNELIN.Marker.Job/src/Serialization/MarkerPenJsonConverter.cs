/*
 * Reads and writes MarkerPen objects. Writing uses the default contract with null values omitted.
 * Reading populates a new pen and fills in defaults when MustHaveValue is set. It then maps older
 * properties onto current ones: matching start and end ramping modes with their powers and change
 * distances or times become ramping segment lists, the SkyWriting flag becomes a SkyWritingMode,
 * and SimmerPower becomes SecondaryPower.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.Job.Serialization;

// This converter temporarily removes itself from the serializer's converters so serialization doesn't enter a loop
class MarkerPenJsonConverter : JsonConverter
{
  public override bool CanRead { get { return true; } }

  public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
  {
    var markerConverter = serializer.Converters.FirstOrDefault(x => x is MarkerPenJsonConverter);
    if (markerConverter != null) serializer.Converters.Remove(markerConverter);

    // The previous NullValueHandling is restored afterwards, so Ignore applies only while this pen
    // is written.
    var storedNullValueHandling = serializer.NullValueHandling;
    serializer.NullValueHandling = NullValueHandling.Ignore;
    serializer.Serialize(writer, value);
    serializer.NullValueHandling = storedNullValueHandling;
    
    if (markerConverter != null) serializer.Converters.Add(markerConverter);
  }
  
  public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
  {
    if (reader.TokenType == JsonToken.Null) return null;
    var target = new MarkerPen();

    var jObject = JObject.Load(reader);

    serializer.Populate(jObject.CreateReader(), target);

    // Only pens with MustHaveValue set inherit from a freshly initialized default pen; other pens
    // keep exactly what Populate gave them.
    if (target.MustHaveValue) target.InheritValuesFrom(new MarkerPen().InitializeDefault());
    
    // Convert old ramping as a solution to two initial powers instead of two segments
    var startRampingMode = jObject.ContainsKey("StartRampingMode") ? jObject["StartRampingMode"]?.ToObject<RampingMode?>() ?? RampingMode.None : RampingMode.None;
    var endRampingMode = jObject.ContainsKey("EndRampingMode") ? jObject["EndRampingMode"]?.ToObject<RampingMode?>() ?? RampingMode.None : RampingMode.None;
    // Old ramping is converted only when both modes are present, not None, and equal. A start mode
    // with a different or missing end mode leaves RampingMode untouched.
    if (startRampingMode != RampingMode.None && startRampingMode == endRampingMode)
    {
      target.RampingMode = startRampingMode;

      var hasInitialPower = jObject.ContainsKey("InitialPower") && jObject["InitialPower"]?.ToObject<double?>() != null;
      var hasStartChangeDistance = jObject.ContainsKey("StartPowerChangeDistance") && jObject["StartPowerChangeDistance"]?.ToObject<double?>() != null;
      var hasStartChangeTime = jObject.ContainsKey("StartPowerChangeTime") && jObject["StartPowerChangeTime"]?.ToObject<double?>() != null;
      if (hasStartChangeDistance || hasStartChangeTime)
      {
        // Each side becomes two segments: first (0, initial power, or 0 when absent), then (change
        // distance, or change time when there is no distance, with -1 as power). For example,
        // InitialPower 20 and StartPowerChangeDistance 0.5 give (0, 20) and (0.5, -1). Segments
        // that Populate already loaded are kept, and these are appended after them.
        target.RampingStartSegments ??= new List<Tuple<double, double>>();
        target.RampingStartSegments.Add(Tuple.Create(0.0, hasInitialPower ? jObject["InitialPower"].ToObject<double>() : 0.0));
        if (hasStartChangeDistance) target.RampingStartSegments.Add(Tuple.Create(jObject["StartPowerChangeDistance"].ToObject<double>(), -1.0));
        else target.RampingStartSegments.Add(Tuple.Create(jObject["StartPowerChangeTime"].ToObject<double>(), -1.0));
      }

      var hasFinalPower = jObject.ContainsKey("FinalPower") && jObject["FinalPower"]?.ToObject<double?>() != null;
      var hasEndChangeDistance = jObject.ContainsKey("EndPowerChangeDistance") && jObject["EndPowerChangeDistance"]?.ToObject<double?>() != null;
      var hasEndChangeTime = jObject.ContainsKey("EndPowerChangeTime") && jObject["EndPowerChangeTime"]?.ToObject<double?>() != null;
      if (hasEndChangeDistance || hasEndChangeTime)
      {
        target.RampingEndSegments ??= new List<Tuple<double, double>>();
        // The end side follows the same pattern, using FinalPower and the end change distance or
        // time.
        target.RampingEndSegments.Add(Tuple.Create(0.0, hasFinalPower ? jObject["FinalPower"].ToObject<double>() : 0.0));
        if (hasEndChangeDistance) target.RampingEndSegments.Add(Tuple.Create(jObject["EndPowerChangeDistance"].ToObject<double>(), -1.0));
        else target.RampingEndSegments.Add(Tuple.Create(jObject["EndPowerChangeTime"].ToObject<double>(), -1.0));
      }
    }

    if (jObject.ContainsKey("SkyWriting"))
    {
      var skyWritingFlag = jObject["SkyWriting"]?.ToObject<bool?>();
      // true maps to MoveStage and false to OpenBeam. An explicit null clears SkyWritingMode.
      var skyWritingMode = skyWritingFlag.HasValue ? (skyWritingFlag.Value ? SkyWritingMode.MoveStage : SkyWritingMode.OpenBeam) : null as SkyWritingMode?;
      target.SkyWritingMode = skyWritingMode;
    }

    if (jObject.ContainsKey("SimmerPower"))
    {
      var simmerPower = jObject["SimmerPower"]?.ToObject<double?>();
      // A present SimmerPower overwrites SecondaryPower, even when its value is null.
      target.SecondaryPower = simmerPower;
    }

    return target;
  }

  public override bool CanConvert(Type objectType)
  {
    // Matches MarkerPen exactly, so types derived from it are not handled here.
    return typeof(MarkerPen) == objectType;
  }
}
