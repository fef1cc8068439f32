using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.Connector;
using OBNELIN.Marker.Plugin;

namespace OBNELIN.Marker.Device.Serialization
{
    /// <summary>
    /// Contract resolver of the device configuration file: metadata keeps its Type and SourceType
    /// and drops its icon; a serial port keeps only its settings; loggers, connectors and the
    /// delegates a controller hands to its devices are not written.
    /// </summary>
    public class DeviceConfigurationJsonContractResolver : DefaultContractResolver
    {
        private static readonly HashSet<string> SerialPortSettings = new HashSet<string>
        {
            nameof(SerialPort.PortName), nameof(SerialPort.BaudRate), nameof(SerialPort.DataBits), nameof(SerialPort.Parity),
            nameof(SerialPort.StopBits), nameof(SerialPort.Handshake), nameof(SerialPort.ReadTimeout),
            nameof(SerialPort.WriteTimeout), nameof(SerialPort.DtrEnable), nameof(SerialPort.RtsEnable)
        };

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);

            if (typeof(Metadata).IsAssignableFrom(type))
            {
                foreach (JsonProperty property in properties)
                    if (property.PropertyName == nameof(Metadata.Type) || property.PropertyName == nameof(Metadata.SourceType))
                        property.Writable = true;
            }

            // The other members of a port (streams, line states) cannot be read while it is closed.
            if (typeof(SerialPort).IsAssignableFrom(type))
                properties = properties.Where(x => SerialPortSettings.Contains(x.PropertyName)).ToList();

            return properties;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            Type declaringType = member.DeclaringType;

            if ((declaringType != null && typeof(Metadata).IsAssignableFrom(declaringType) && property.PropertyName == nameof(Metadata.Icon)) ||
                (declaringType != null && typeof(BasePlugin).IsAssignableFrom(declaringType) && property.PropertyName == nameof(BasePlugin.Logger)) ||
                typeof(Delegate).IsAssignableFrom(property.PropertyType) ||
                typeof(BaseDeviceConnector).IsAssignableFrom(property.PropertyType))
            {
                property.ShouldSerialize = _ => false;
                property.ShouldDeserialize = _ => false;
            }

            // A list without a setter (ports, tuning axes) is filled by the device itself; reading
            // it back would append the saved items to the ones already there.
            if (!property.Writable && property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType) &&
                !typeof(IDictionary).IsAssignableFrom(property.PropertyType) && !IsGenericDictionary(property.PropertyType))
                property.ShouldDeserialize = _ => false;

            return property;
        }

        private static bool IsGenericDictionary(Type type) =>
            (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>)) ||
            type.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IDictionary<,>));
    }
}
