using System.Net.NetworkInformation;
using System.Net.Sockets;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
}
