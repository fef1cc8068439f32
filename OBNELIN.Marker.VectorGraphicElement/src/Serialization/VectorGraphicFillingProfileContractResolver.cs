using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using OBNELIN.Marker.VectorGraphicElement.Filling;

namespace OBNELIN.Marker.VectorGraphicElement.Serialization
{
    /// <summary>
    /// Provides an internal type to augment the serialization.
    /// </summary>
    internal class VectorGraphicFillingProfileContractResolver : DefaultContractResolver
    {
        #region Protected Methods

        /// <summary>
        /// Creates a list of JsonProperty that describe the property information for everything that 
        /// JToken instances should be created for the given Type during the serialization/deserialization
        /// processes.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
        {
            // The base resolver skips non-public members, so the filling type is added here by
            // hand.
            var properties = base.CreateProperties(type, memberSerialization);

            if (typeof(BaseFillingProfile).IsAssignableFrom(type))
            {
                // If no non-public property has that name, this is null and CreateProperty below
                // fails.
                var fillingPathPropertyInfo = type.GetProperties(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(x => x.Name == nameof(BaseFillingProfile.FillingProfileType));
                var fillingPathProperty = CreateProperty(fillingPathPropertyInfo, memberSerialization);
                fillingPathProperty.Readable = true;
                // The type is written to the output but never read back, so the runtime type
                // decides it on load.
                fillingPathProperty.Writable = false;
                properties.Add(fillingPathProperty);
            }

            return properties;
        }

        /// <summary>
        /// Creates a <see cref="T:Newtonsoft.Json.Serialization.JsonProperty"/> for the given <see cref="T:System.Reflection.MemberInfo"/>.
        /// </summary>
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            var type = member.DeclaringType;
            if (typeof(VectorGraphicFillingProfile).IsAssignableFrom(type) && property.PropertyName == nameof(VectorGraphicFillingProfile.FillingPaths))
            {
                // The filling paths are left out in both directions, presumably as derived data
                // rebuilt after loading.
                property.ShouldDeserialize = _ => false;
                property.ShouldSerialize = _ => false;
            }

            return property;
        }

        #endregion
    }
}
