using System.ComponentModel;
using System.Reflection;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// One public property of a job element, found by name through BaseJobElement.FindProperty.
    /// </summary>
    public class JobElementProperty
    {
        public BaseJobElement JobElement { get; }

        public PropertyInfo PropertyInfo { get; }

        public JobElementProperty(BaseJobElement jobElement, PropertyInfo propertyInfo)
        {
            JobElement = jobElement;
            PropertyInfo = propertyInfo;
        }

        /// <summary>
        /// Converts <paramref name="value"/> to the property's type in the container's culture and
        /// sets it on the element.
        /// </summary>
        public void FromString(SerializablePropertyContainer container, string value)
        {
            var converter = TypeDescriptor.GetConverter(PropertyInfo.PropertyType);
            PropertyInfo.SetValue(JobElement, converter.ConvertFromString(null, container.Culture, value));
        }
    }
}
