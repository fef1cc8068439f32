/*
 * Converts between the LAYERS enum and the grid point counts 1, 2, 3, 5, 9, 17, 33, 65, 129 and
 * 257, in both directions and also from a numeric string. Any other value throws
 * ArgumentException.
 */
using OBNELIN.SPICE3;
using System;

namespace OBNELIN.Marker.Corrections
{
    public static class Extensions
    {
        public static int ToLayerCount(this LAYERS layer)
        {
            var n = 0;
            // The count is chosen by the member's offset from C_1, not by its name: offset 0 gives
            // 1 and offset 7 gives 65. Offsets outside 0–9 throw.
            switch (layer - LAYERS.C_1) // enum
            {
                case 0:
                    n = 1;
                    break;
                case 1:
                    n = 2;
                    break;
                case 2:
                    n = 3;
                    break;
                case 3:
                    n = 5;
                    break;
                case 4:
                    n = 9;
                    break;
                case 5:
                    n = 17;
                    break;
                case 6:
                    n = 33;
                    break;
                case 7:
                    n = 65;
                    break;
                case 8:
                    n = 129;
                    break;
                case 9:
                    n = 257;
                    break;
                default:
                    throw new ArgumentException($"Invalid number of layers: {layer}");
            }

            return n;
        }
        /// <summary>
        /// Only the ten counts in the switch are accepted; any other value, such as 0, 4 or 64,
        /// falls through to the exception.
        /// </summary>
        public static LAYERS ToLayer(this int layer)
        {
            switch (layer) // int
            {
                case 1:
                    return LAYERS.C_1;
                case 2:
                    return LAYERS.C_2;
                case 3:
                    return LAYERS.C_3;
                case 5:
                    return LAYERS.C_5;
                case 9:
                    return LAYERS.C_9;
                case 17:
                    return LAYERS.C_17;
                case 33:
                    return LAYERS.C_33;
                case 65:
                    return LAYERS.C_65;
                case 129:
                    return LAYERS.C_129;
                case 257:
                    return LAYERS.C_257;
            }

            throw new ArgumentException($"Invalid number of layers: {layer}");
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for null, which then fails in ToLayer with ArgumentException.
        /// Non-numeric text throws FormatException, and numbers beyond the int range throw
        /// OverflowException, before ToLayer runs.
        /// </summary>
        public static LAYERS ToLayer(this string layer) => ToLayer(Convert.ToInt32(layer));
    }
}
