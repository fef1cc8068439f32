/*
 * Creates objects of a type known only at runtime through a Unity container.
 */
using System;
using Unity;

namespace OBNELIN.Marker.GUI.Common
{
    public class CustomUIFactory
    {
        private readonly IUnityContainer _container;

        public CustomUIFactory(IUnityContainer container)
        {
            _container = container;
        }


        public object Create(Type customUIType)
        {
            // The container builds the instance and supplies its constructor dependencies.
            var customUI = _container.Resolve(customUIType);
            return customUI;
        }
    }
}
