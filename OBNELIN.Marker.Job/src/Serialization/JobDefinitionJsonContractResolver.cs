/*
 * Adjusts the job element contract resolver for JobDefinition types in three ways. PenSet and
 * Version are made writable so they can be read back. JobElements is never deserialized, because
 * JobDefinitionJsonConverter adds elements itself. EnableMarkOnTheFly is never written.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.JobElement.Serialization;

namespace OBNELIN.Marker.Job.Serialization;

class JobDefinitionJsonContractResolver : JobElementJsonContractResolver
{
  protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
  {
    var properties = base.CreateProperties(type, memberSerialization);
    if (typeof(JobDefinition).IsAssignableFrom(type))
    {
      foreach (var prop in properties)
      {
        // Only properties named PenSet or Version are changed; all others keep the writability the
        // base resolver gave them.
        if (prop.PropertyName != nameof(JobDefinition.PenSet) && prop.PropertyName != nameof(JobDefinition.Version))
          continue;
        else prop.Writable = true;
      }
    }
    return properties;
  }

  protected override JsonProperty CreateProperty(MemberInfo member,
    MemberSerialization memberSerialization)
  {
    var prop = base.CreateProperty(member, memberSerialization);
    var declaringType = member.DeclaringType;
    // Do not deserialize JobElements from JobDefinition as they are added by JobDefinitionJsonConverter in sequence
    if (typeof(JobDefinition).IsAssignableFrom(declaringType) && prop.PropertyName == nameof(JobDefinition.JobElements))
      prop.ShouldDeserialize = _ => false;
    // This affects writing only. A file that still contains EnableMarkOnTheFly is read normally.
    if (typeof(JobDefinition).IsAssignableFrom(declaringType) && prop.PropertyName == nameof(JobDefinition.EnableMarkOnTheFly))
      prop.ShouldSerialize = _ => false;
    return prop;
  }
}
