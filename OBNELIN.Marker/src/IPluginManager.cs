using OBNELIN.Marker.Common;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker
{
    /// <summary>
    /// Gives the plugin types the Marker API loaded, grouped by their base category type.
    /// </summary>
    public interface IPluginManager
    {
        IDictionary<Type, IDictionary<Type, Metadata>> GetPluginMap();

        bool VerifyMetadataCategory(Metadata metadata, Type categoryType);
    }
}
