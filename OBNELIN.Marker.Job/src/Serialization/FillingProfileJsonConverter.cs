/*
 * Reads a BaseFillingProfile whose concrete type comes from the FillingProfileType string. That
 * string is resolved in the assembly defining BaseFillingProfile, and the instance is created
 * through the injected factory. For a VectorGraphicFillingProfile, FillingPaths is rebuilt by
 * hand: each path is deserialized as InternalVectorGraphicPath, and its Commands are deserialized
 * one at a time as BaseMetafileCommand. The remaining JSON properties are then populated onto the
 * instance. Writing is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.Job.Serialization;

class FillingProfileJsonConverter : JsonConverter
{
  public override bool CanWrite { get { return false; } }

  private readonly Func<Type, BaseFillingProfile> _fillingProfileFactory;
  private readonly string _assemblyName;

  public FillingProfileJsonConverter(Func<Type, BaseFillingProfile> fillingProfileFactory)
  {
    _fillingProfileFactory = fillingProfileFactory;
    _assemblyName = typeof(BaseFillingProfile).Assembly.GetName().Name;
  }

  public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
  
  public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
  {
    if (reader.TokenType == JsonToken.Null) return null;
    var jObject = JObject.Load(reader);
    var profileTypeToken = jObject["FillingProfileType"];
    // Builds an assembly-qualified name of the form "TypeName, AssemblyName". Type.GetType returns
    // null when the type is not found, and that null is handed to the factory.
    var profileType = Type.GetType($"{profileTypeToken.ToObject<string>()}, {_assemblyName}");
    var fillingProfile = _fillingProfileFactory.Invoke(profileType);

    if (fillingProfile is VectorGraphicFillingProfile fillingProfileWGMetafile)
    {
      fillingProfileWGMetafile.FillingPaths = new List<VectorGraphicPath>();
      if (jObject["FillingPaths"] != null)
      {
        var fillingPaths = jObject["FillingPaths"].Children().ToList();
        foreach (var fillingPath in fillingPaths)
        {
          var fillingPathObject = serializer.Deserialize<InternalVectorGraphicPath>(fillingPath.CreateReader());
          // A path is added to FillingPaths only when it has a Commands property. A path without
          // one is deserialized and then left out.
          if (fillingPath["Commands"] != null)
          {
            var commands = fillingPath["Commands"].Children().ToList();
            foreach (var command in commands)
            {
              var element = serializer.Deserialize<BaseMetafileCommand>(command.CreateReader());
              // Inserting at Commands.Count appends, so commands keep their file order.
              fillingPathObject.InsertMetafileCommand(fillingPathObject.Commands.Count, element);
            }
            fillingProfileWGMetafile.FillingPaths.Add(fillingPathObject);
          }
        }
      }
    }
    serializer.Populate(jObject.CreateReader(), fillingProfile);
    return fillingProfile;
  }
  public override bool CanConvert(Type objectType) => typeof(BaseFillingProfile).IsAssignableFrom(objectType);
}
