/*
 * Maps the device model's decoder source type onto the card's mark-on-the-fly source type.
 */
using System;
using OBNELIN.Marker.Device.PositionDecoder;
using OBNELIN.SPICE3;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    /// <summary>
    /// Conversions between the device model's enums and the card's.
    /// </summary>
    internal static class SPICE3DeviceExtensions
    {
        /// <summary>
        /// Only the quadrature decoder has a card counterpart; any other value, including an
        /// undefined integer cast to the enum, throws ArgumentException with the value in its
        /// message.
        /// </summary>
        internal static MotfSourceType DecoderSourceTypeToSpice3(DecoderSourceType sourceType) => sourceType switch
        {
            DecoderSourceType.QuadratureDecoder => MotfSourceType.QuadratureDecoder,
            _ => throw new ArgumentException($"Unknown decoder source type: {sourceType}")
        };
    }
}
