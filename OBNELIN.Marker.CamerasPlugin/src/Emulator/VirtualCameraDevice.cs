/*
 * Models an emulated camera with a fixed 360 by 240 pixel sensor. Field width and height start at
 * the full sensor size and may range from 16 pixels up to that size. CreateAndConnect builds a
 * device that takes its UniqueID from the info's DisplayID and is already connected, and
 * Disconnect only clears that flag.
 */
using System.Diagnostics.CodeAnalysis;

namespace OBNELIN.Marker.CamerasPlugin.Emulator
{
internal class VirtualCameraDevice
{
  private const int _virtualSensorWidthPixel = 360;
  private const int _virtualSensorHeightPixel = 240;
  private const int _virtualCropFactor = 16;
  private bool _isConnected;
  private string _uniqueID;

  public string UniqueID
  {
    get => _uniqueID;
    private set => _uniqueID = value;
  }

  public bool IsConnected => _isConnected;

  public int FieldWidthPixel { get; set; } = _virtualSensorWidthPixel;

  public int FieldWidthMinPixel { get; set; } = _virtualCropFactor;

  public int FieldWidthMaxPixel { get; set; } = _virtualSensorWidthPixel;

  public int FieldHeightPixel { get; set; } = _virtualSensorHeightPixel;

  public int FieldHeightMinPixel { get; set; } = _virtualCropFactor;

  public int FieldHeightMaxPixel { get; set; } = _virtualSensorHeightPixel;

  public static VirtualCameraDevice CreateAndConnect(VirtualCameraDeviceInfo info)
  {
    // Being a member of the class, the static factory can set the private field directly in the
    // object initializer.
    return new VirtualCameraDevice {
      UniqueID = info.DisplayID,
      _isConnected = true
    };
  }

  public void Disconnect() => _isConnected = false;
}
}
