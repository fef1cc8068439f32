/*
 * Holds the remote interface's settings as mutable properties with default values, serialized with
 * Newtonsoft.Json except for the IpAddresses list. Clone and Copy both return a shallow
 * member-wise copy, so a caller can change a copy's settings without touching the original's.
 */
using System;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace OBNELIN.Marker.RemoteInterfacePlugin;

internal class RiConfiguration : ICloneable
{
    public string IpAddress { get; set; } = "Any";

    /// <summary>
    /// Excluded from JSON, so it is never saved or loaded; a Copy shares this same collection
    /// instance with the original.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<string> IpAddresses { get; set; }

    public int Port { get; set; } = 350;

    public int Instances { get; set; } = 1;

    public bool IsAutoListening { get; set; } = false;

    public bool LogfileEnabled { get; set; } = false;

    public static string ConfigurationFileName { get; private set; } = "RemoteInterface";

    public int ArmTimeout { get; set; } = 1000;

    public int AssignScanheadsTimeout { get; set; } = 30000;

    public int OpenTimeout { get; set; } = 4000;

    public int SaveTimeout { get; set; } = 4000;

    public int UploadTimeout { get; set; } = 30000;

    public int SetPreviewParametersTimeout { get; set; } = 5000;

    public int AllOthersTimeout { get; set; } = 1500;

    public bool AutoRenderViewport { get; set; } = true;

    public int RenderViewportTimeout { get; set; } = 6000;

    public object Clone()
    {
        return Copy();
    }

    public RiConfiguration Copy()
    {
        return (RiConfiguration)MemberwiseClone();
    }
}
