using System;
using OBNELIN.SPICE3;

namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// Builds a 3D correction for a focus shifter from a 2D (one layer) correction.
    /// </summary>
    public static class FocusShifterCorrection
    {
        /// <summary>
        /// Every Z layer keeps the 2D correction's X/Y (and further axes); Z gets the command
        /// that moves the lens by the layer's height times LensTravelPerFocusShift, the middle
        /// of the lens travel at the 2D plane. Layers run from -FieldSizeZ/2 to +FieldSizeZ/2.
        /// </summary>
        public static FieldCorrection CalculateCorrection(FocusShifterParameter parameter, FieldCorrection source)
        {
            if (source.Layers != 1)
                throw new ArgumentException("The correction must have exactly one layer.");

            int layers = parameter.ZLayers.ToLayerCount();
            var result = new FieldCorrection(source.CorrectionType)
            {
                OpticalParam = source.OpticalParam.Clone(),
                ExtraInfo = source.ExtraInfo,
                ScannerInfo = source.ScannerInfo,
            };
            result.Create(source.Rows, source.Columns, layers, source.Magnifications, Math.Max(3, source.Axes));
            result.OpticalParam.ZLayers = parameter.ZLayers;
            result.OpticalParam.UsedAxes |= Axes.ZAxis;
            result.FieldSizeZ = parameter.FieldSizeZ;
            result.MaxLensTravel = parameter.MaxLensTravel;

            for (int l = 0; l < layers; l++)
            {
                double z = layers > 1 ? (l / (double)(layers - 1) - 0.5) * parameter.FieldSizeZ : 0;
                double zCommand = z * parameter.LensTravelPerFocusShift / parameter.MaxLensTravel * 2 * FieldCorrection.MaxPower20;
                for (int m = 0; m < source.Magnifications; m++)
                    for (int r = 0; r < source.Rows; r++)
                        for (int c = 0; c < source.Columns; c++)
                        {
                            for (int a = 0; a < source.Axes; a++)
                                result[a, m, l, r, c] = source[a, m, 0, r, c];
                            result[2, m, l, r, c] = Math.Max(-FieldCorrection.MaxPower20, Math.Min(FieldCorrection.MaxPower20, source.Axes > 2 ? source[2, m, 0, r, c] + zCommand : zCommand));
                        }
            }
            return result;
        }
    }
}
