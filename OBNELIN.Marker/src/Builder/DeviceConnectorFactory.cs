/*
 * Resolves a device connector from the Unity container for a given type, and rejects any type that
 * does not derive from BaseDeviceConnector before the container is asked for it.
 */
using System;
using Unity;
using OBNELIN.Marker.Device.Connector;

namespace OBNELIN.Marker.Builder
{
   internal class DeviceConnectorFactory
   {
      private readonly IUnityContainer _container;
      public DeviceConnectorFactory(IUnityContainer container)
      {
         _container = container;
      }

      internal BaseDeviceConnector Create(Type deviceConnectorType)
      {
         // Checking first means a wrong type fails with an ApplicationException naming both types,
         // not with an invalid cast after the container has built the object.
         if (typeof(BaseDeviceConnector).IsAssignableFrom(deviceConnectorType))
         {
            var deviceConnector = (BaseDeviceConnector)_container.Resolve(deviceConnectorType);

            return deviceConnector;
         }
         else { throw new ApplicationException($"Incorrect type for jobElement executor. The type {deviceConnectorType} does not inherit from {typeof(BaseDeviceConnector)}"); }
      }
   }
}
