/*
 * Exposes a fixed list of three camera plugin types, the emulator, the JAI camera and the Dalsa
 * camera, through the IPluginsProvider contract.
 */
using OBNELIN.Marker.CamerasPlugin.Emulator;
using OBNELIN.Marker.CamerasPlugin.JAICamera;

using System;
using System.Collections.Generic;

using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.CamerasPlugin.TeledyneDalsaCamera;

namespace OBNELIN.Marker.CamerasPlugin
{
    public class PluginsProvider : IPluginsProvider
    {
        public IList<Type> PluginTypes
        {
            get
            {
                return _pluginTypes;
            }
        }

        /// <summary>
        /// Built once per provider; the getter returns this same list object, so any change a
        /// caller makes to it is seen by later callers.
        /// </summary>
        readonly private IList<Type> _pluginTypes = new List<Type>()
        {
            typeof(CameraEmulator),
            typeof(JAICamera.JAICamera),
            typeof(DalsaCamera)
        };

    }
}
