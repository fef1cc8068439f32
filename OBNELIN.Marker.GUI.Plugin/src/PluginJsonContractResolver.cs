/*
 * Adjusts Json.NET contracts for Metadata and its subclasses. Properties named Type and SourceType
 * are made writable, and a property named Icon is neither written nor read. All other types keep
 * the default contract.
 */
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;


namespace OBNELIN.Marker.GUI.Plugin
{
    public class PluginJsonContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);

            //Having this is necessary for the deserialization to include the property setter.
            if (typeof(Metadata).IsAssignableFrom(type))
            {
                // The test is on the type being serialized, so a Metadata subclass also gets Type
                // and SourceType made writable when those properties are inherited.
                foreach (JsonProperty property in properties)
                    if (property.PropertyName == "Type" || property.PropertyName == "SourceType")
                        property.Writable = true;

            }

            return properties;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            Type declaringType = member.DeclaringType;

            // A member without a declaring type cannot be matched against Metadata, so it keeps
            // the default contract.
            if (declaringType == null)
                return property;

            // Exclude Icon from serialization for all Metadata subclasses.
            if (typeof(Metadata).IsAssignableFrom(declaringType) && property.PropertyName == "Icon")
            {
                property.ShouldSerialize = _ => false;
                property.ShouldDeserialize = _ => false;
            }

            return property;
        }
    }
}
