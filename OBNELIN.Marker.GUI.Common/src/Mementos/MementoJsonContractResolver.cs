using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.GUI.Common.Mementos
{
    /// <summary>
    /// Serializes the state a memento keeps: the readable and writable properties, setters that
    /// aren't public included, so restoring the state puts every value back. Properties that can't
    /// be written are left out, as are delegates and the other job items a value refers to (its
    /// children, holder or parent), which have their own mementos.
    /// </summary>
    public class MementoJsonContractResolver : DefaultContractResolver
    {
        /// <summary>Settings for saving a state and populating an object with it again.</summary>
        public JsonSerializerSettings CreateSerializerSettings() => new JsonSerializerSettings
        {
            ContractResolver = this,
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (member is PropertyInfo propertyInfo && propertyInfo.GetSetMethod(true) != null)
                property.Writable = true;
            if (!property.Writable || typeof(Delegate).IsAssignableFrom(property.PropertyType) || IsJobItem(property.PropertyType))
                property.Ignored = true;
            return property;
        }

        private static bool IsJobItem(Type type)
        {
            if (type != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
                return type.IsArray ? IsJobItem(type.GetElementType()) : type.GetGenericArguments().Any(IsJobItem);
            return typeof(BaseVectorGraphicElement).IsAssignableFrom(type)
                   || typeof(JobElementHolder).IsAssignableFrom(type)
                   || typeof(BaseJobElement).IsAssignableFrom(type);
        }
    }
}
