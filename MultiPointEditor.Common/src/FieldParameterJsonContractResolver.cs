using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Reflection;
using System;
using System.Collections.Generic;

namespace MultiPointEditor.Common
{
    /// <summary>
    /// Custom JSON contract resolver to exclude properties that shouldn't be serialized in FieldParameter.
    /// </summary>
    public class FieldParameterJsonContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Names are matched against JsonProperty.PropertyName, the JSON name after any attribute
        /// renaming, and the comparison is case-sensitive, so a renamed or differently cased member
        /// is not excluded.
        /// </summary>
        private readonly HashSet<string> _ignoredProperties = new HashSet<string>
        {
            "BottomLeft", "TopRight", "IsCustomField", "IsStandardField", "Rows", "Columns", "Layers",
            "Magnifications", "Dimensions", "FieldSizes", "IsCustomMaxAngle", "IsStandardMaxAngle"
        };

        /// <summary>
        /// Applies only to members declared on FieldParameter or a derived type; all other types
        /// serialize normally.
        /// </summary>
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            // Get the declaring type, if null, return the base property.
            Type? declaringType = member.DeclaringType;
            if (declaringType == null)
            {
                return property;
            }

            // If the property belongs to FieldParameter and is in the ignored properties list, exclude it.
            if (typeof(OBNELIN.Marker.Corrections.FieldParameter).IsAssignableFrom(declaringType)
                && _ignoredProperties.Contains(property.PropertyName!))
            {
                // Both predicates are needed: without ShouldDeserialize, a file that still holds
                // these values would overwrite the derived layout on load.
                property.ShouldDeserialize = _ => false; // Exclude from deserialization
                property.ShouldSerialize = _ => false;   // Exclude from serialization
            }

            return property;
        }
    }
}
