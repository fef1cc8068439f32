/*
 * Holds a read-only display ID, which CreateAndConnect copies into the emulated device's UniqueID.
 */
using System.Diagnostics.CodeAnalysis;

namespace OBNELIN.Marker.CamerasPlugin.Emulator
{
public class VirtualCameraDeviceInfo
{
  private readonly string _displayID;

  public string DisplayID => _displayID;

  public VirtualCameraDeviceInfo(string id) => _displayID = id;
}
}
