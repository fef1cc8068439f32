using System.Net.NetworkInformation;
using System.Net.Sockets;
using OBNELIN.MarkerPlugin.Resources;
using static OBNELIN.Shared.ConverterService.ValueConvert;
using static OBNELIN.Shared.Threading.Extensions;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanController.Commands;
using PQualityOfService = OBNELIN.Marker.Device.ScanController.QualityOfService;
using OBNELIN.Marker.Device.ScanController.Exceptions;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
}
