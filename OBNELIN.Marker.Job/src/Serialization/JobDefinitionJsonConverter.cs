/*
 * Converts between JSON and a tuple of a JobDefinition, a bitmap map from id to path and embedded
 * flag, a metadata list, and a reference map of unresolved objects. Writing outputs only the
 * JobDefinition, with the device controller converter added for that call. Reading first creates
 * the definition through the factory, checks the file version and populates the definition. It
 * then reads the bitmap map and rebuilds job elements by deserializing all of them in one call
 * under a temporary master flow wrapper. Finally it matches scan controllers by name through the
 * device manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.Serialization;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using Version = System.Version;

namespace OBNELIN.Marker.Job.Serialization;
// This converter contains version specific modifications that can't be implemented otherwise.
// It needs to be checked every time job version is changed and adjusted accordingly.

class JobDefinitionJsonConverter : JsonConverter
{
  private readonly Func<string, JobDefinition> _jobDefinitionFactory;
  private readonly IDeviceManager _deviceManager;
  private readonly DeviceControllerJsonConverter _deviceControllerJsonConverter;
  private readonly VersionJsonConverter _versionJsonConverter;
  
  public JobDefinitionJsonConverter(Func<string, JobDefinition> jobDefinitionFactory, IDeviceManager deviceManager,
    DeviceControllerJsonConverter deviceControllerJsonConverter, VersionJsonConverter versionJsonConverter)
  {
    _jobDefinitionFactory = jobDefinitionFactory;
    _deviceManager = deviceManager;
    _deviceControllerJsonConverter = deviceControllerJsonConverter;
    _versionJsonConverter = versionJsonConverter;
  }

  public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
  {
    // Only the JobDefinition item of the tuple is written; the other three items are discarded.
    var (jobDefinition, _, _, _) = ((JobDefinition, IDictionary<int, Tuple<string, bool>>,
      IList<Metadata>, IDictionary<object, IList<object>>))value;
    // The device controller converter is present on the shared serializer only for the duration of
    // this call.
    serializer.Converters.Add(_deviceControllerJsonConverter);
    serializer.Serialize(writer, jobDefinition);
    serializer.Converters.Remove(_deviceControllerJsonConverter);
  }

  public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
  {
    if (reader.TokenType == JsonToken.Null) return null;
    var jObject = JObject.Load(reader);
    var jobDefinition = _jobDefinitionFactory.Invoke(string.Empty);
    
    var versionToken = jObject["Version"];
    var versionChanged = false;
    var percentDistanceSwitch = false;
    
    if (versionToken.ToObject<object>() != null)
    {
      // When Version is a JSON object, its Revision, MajorRevision and MinorRevision are forced to
      // 0 and the version converter is added so the object can be read. A token without child
      // values skips this step.
      if (versionToken.HasValues)
      {
        versionToken["Revision"] = 0;
        versionToken["MajorRevision"] = 0;
        versionToken["MinorRevision"] = 0;
        if (_versionJsonConverter != null)
          serializer.Converters.Add(_versionJsonConverter);
      }

      var version = jObject["Version"].ToObject<Version>(serializer);
      if (version < new Version(1, 0, 1, 0))
        versionChanged = true;
      if (version < new Version(1, 0, 2, 0))
        percentDistanceSwitch = true;
    }



    // The factory's default pen is captured before Populate runs, so the loaded default pen can
    // inherit its values afterwards.
    var defaultMarkerPen = jobDefinition.StoredPenSet.DefaultPen;
    serializer.Converters.Add(_deviceControllerJsonConverter);
    serializer.Populate(jObject.CreateReader(), jobDefinition);
    serializer.Converters.Remove(_deviceControllerJsonConverter);
    // Removes the version converter under the same condition that added it, since a non-null
    // Version with values is the only case where it was added.
    if (versionToken.HasValues && _versionJsonConverter != null) serializer.Converters.Remove(_versionJsonConverter);
    if (versionChanged)
      jobDefinition.ResetWorkspaceOffset();
    // Reads the BitmapManager property in the dictionary shape that BitmapManagerJsonConverter
    // writes.
    var bitmapMap = serializer.Deserialize<Dictionary<int, Tuple<string, bool>>>(jObject["BitmapManager"].CreateReader());

    jobDefinition.ScanControllers.Clear(); // deserializer populates lists, doesn't override them

    // Additional property mapping required as Version 2 uses sequential job element deserialization
    jobDefinition.StoredPenSet.DefaultPen.InheritValuesFrom(defaultMarkerPen);
    // A temporary master flow element wraps every top-level job element. One Deserialize call then
    // returns them together with a single shared metadata list and reference map.
    var jobMasterFlowJobElement = new JobMasterFlowJobElement();
    jobMasterFlowJobElement.PluginMetadata.ShortLabel = "Wrapper job master flow";
    var jobElementHolder = new JobElementHolder();
    jobElementHolder.SetJobElement(jobMasterFlowJobElement);
    var jObjectToDeserialize = JObject.FromObject(jobElementHolder);
    // The holder's Children receive the raw JobElements entries, and the loop after
    // deserialization reads them back by index.
    jObjectToDeserialize["Children"] = jObject["JobElements"];
    
    var jobElements = jObject["JobElements"].Children().ToList();
    var masterChildren = (JArray)jObjectToDeserialize["JobElement"]["Children"];
    // The wrapper element's own Children also receive each entry's JobElement object, in file
    // order.
    foreach (var jobElement in jobElements) masterChildren.Add(jobElement["JobElement"]);
    
    var (maindeserializedJobElementHolder, metadataList, jobReferenceMap) = serializer.Deserialize<(
      JobElementHolder deserializedJobElementHolder, IList<Metadata> metadataList,
      IDictionary<object, IList<object>> jobReferenceMap)>(jObjectToDeserialize.CreateReader());
    
    // Each deserialized element is added to the definition. The children and configuration of its
    // holder are then copied onto the new holder returned by AddJobElement.
    for (var i = 0; i < jobElements.Count; i++)
    {
      var deserializedJobElementHolder = maindeserializedJobElementHolder.Children[i];
      var newJobElementHolder = jobDefinition.AddJobElement(deserializedJobElementHolder.JobElement);
      newJobElementHolder.ClearAndSetChildren(deserializedJobElementHolder.Children.ToList());
      newJobElementHolder.CopyConfigurationFrom(deserializedJobElementHolder);
    }

    var scanControllers = jObject["ScanControllers"].Children().ToList();

    foreach (var scanController in scanControllers)
    {
      // Each entry is read as Metadata and matched by ShortLabel. Unknown labels are recorded in
      // the reference map under this job definition as a (BaseScanController type, label) tuple,
      // and that map is returned to the caller.
      var metadata = scanController.ToObject<Metadata>(serializer);
      if (_deviceManager.GetDevice(metadata.ShortLabel) is BaseScanController knownDevice)
        jobDefinition.ScanControllers.Add(knownDevice);
      else
      {
        if (jobReferenceMap.ContainsKey(jobDefinition))
          jobReferenceMap[jobDefinition].Add(new Tuple<Type, string>(typeof(BaseScanController), metadata.ShortLabel));
        else jobReferenceMap.Add(jobDefinition, new List<object> { new Tuple<Type, string>(typeof(BaseScanController), metadata.ShortLabel) });
      }
    }

    if (percentDistanceSwitch)
      jobDefinition.MarkOnTheFlyMinSegmentWidth = (jobDefinition.ScanControllers.FirstOrDefault()?.FieldSize.x ?? jobDefinition.Workspace.x) * 0.05;

    return (jobDefinition, bitmapMap, metadataList, jobReferenceMap);
  }

  public override bool CanConvert(Type objectType) => typeof(ValueTuple<JobDefinition, IDictionary<int, Tuple<string, bool>>,
    IList<Metadata>, IDictionary<object, IList<object>>>).IsAssignableFrom(objectType);
}
