/*
 * Resamples two kinds of gridded data to new grid sizes. InterpolateFieldCorrection rebuilds a
 * FieldCorrection in place. It snapshots the source and recreates the grid at the requested
 * counts. Then, for each magnification, it fills the grid by separable Floater–Hormann rational
 * interpolation: first along columns, then along rows, then along layers only when needed. The
 * error path takes a five-dimensional array indexed [axis, magnification, layer, row, column],
 * with missing cells as null. FillNullable estimates those cells from their nearest known
 * neighbours, and the private InterpolateError then resamples with linear or Akima splines along
 * columns, rows, layers and magnifications, in that order.
 */
using GlmSharp;
using MathNet.Numerics.Interpolation;

using System;
using System.Linq;

namespace OBNELIN.Marker.Corrections
{
    /// <summary>
    /// All members are static and keep no state between calls. InterpolateFieldCorrection writes
    /// into the object it is given, while the error methods return newly allocated arrays.
    /// </summary>
    internal static class Interpolation
    {
        /// <summary>
        /// Resamples the whole field. The window size equals FieldSizeX/Y/Z and the offset is zero,
        /// so start works out to 0 on every axis and the output grid spans the input grid end to
        /// end.
        /// </summary>
        internal static void InterpolateFieldCorrection(FieldCorrection fieldCorrection, int rows, int columns, int layers, int pseudoMagnification)
        {
            InterpolateFieldCorrection(
                fieldCorrection,
                rows,
                columns,
                layers,
                pseudoMagnification,
                new dvec3(fieldCorrection.FieldSizeX, fieldCorrection.FieldSizeY, fieldCorrection.FieldSizeZ),
                dvec3.Zero
            );
        }
        /// <summary>
        /// Resizes fieldCorrection in place to the requested row, column and layer counts and
        /// passes pseudoMagnification to Create. Samples come from a window of width fieldSize,
        /// centred on the field and shifted by fieldOffset, in the same units as FieldSizeX/Y/Z.
        /// All positions are computed in input-index space. Any part of the window that falls
        /// outside the source grid is therefore extrapolated by the rational interpolants rather
        /// than rejected.
        /// </summary>
        internal static void InterpolateFieldCorrection(FieldCorrection fieldCorrection, int rows, int columns, int layers, int pseudoMagnification, dvec3 fieldSize, dvec3 fieldOffset)
        {
            int outRows = rows;
            int outColumns = columns;
            int outLayers = layers;

            int inRows = fieldCorrection.Rows;
            int inColumns = fieldCorrection.Columns;
            int inLayers = fieldCorrection.Layers;

            int axes = fieldCorrection.Axes;

            // The Floater–Hormann order is capped at one less than the number of samples on that
            // axis. For example, 4 input columns give order 3, and a single sample gives order 0.
            int preferedOrder = 5;
            int rationalOrderColumn = Math.Min(preferedOrder, inColumns - 1);
            int rationalOrderRow = Math.Min(preferedOrder, inRows - 1);
            int rationalOrderLayer = Math.Min(preferedOrder, inLayers - 1);

            dvec3 scale = new(fieldCorrection.FieldSizeX, fieldCorrection.FieldSizeY, fieldCorrection.FieldSizeZ);
            // Input-index position of the first output sample on each axis. Example: scale.x 100,
            // fieldSize.x 50, offset 0 and 11 input columns give ((100 − 50) / 2 + 0) / 100 × 10 =
            // 2.5.
            dvec3 start = ((scale - fieldSize) / 2 + fieldOffset) / scale * (dvec3)new ivec3(inColumns - 1, inRows - 1, inLayers - 1);
            // Input-index step between neighbouring output samples, shrunk by the window's share
            // of the field. Example: 11 input and 6 output columns at fieldSize.x 50 of 100 give
            // 10 / 5 × 0.5 = 1.0, so outputs sample indices 2.5 through 7.5. A single output
            // sample gets step 0 and reads only the start position.
            dvec3 mod = new dvec3(outColumns == 1 ? 0 : (inColumns - 1) / (double)(outColumns - 1), outRows == 1 ? 0 : (inRows - 1) / (double)(outRows - 1), outLayers == 1 ? 0 : (inLayers - 1) / (double)(outLayers - 1)) * fieldSize / scale;

            // The snapshot is taken before the instance Create call below resizes fieldCorrection.
            // Every later read of source values goes through fieldCorrectionCopy, so this line
            // must stay ahead of that call.
            FieldCorrection fieldCorrectionCopy = FieldCorrection.Create(fieldCorrection);
            fieldCorrection.Create(outRows, outColumns, outLayers, pseudoMagnification, fieldCorrection.Axes);

            fieldCorrection.OpticalParam.XLayers = columns.ToLayer();
            fieldCorrection.OpticalParam.YLayers = rows.ToLayer();
            fieldCorrection.OpticalParam.ZLayers = layers.ToLayer();
            fieldCorrection.OpticalParam.MLayers = pseudoMagnification.ToLayer();

            // The loop below changes ActiveMagnification, so the caller's active layer and
            // magnification are saved here and restored after all passes.
            int oldLayer = fieldCorrection.ActiveLayer;
            int oldMagnification = fieldCorrection.ActiveMagnification;

            // Column-pass results for one input layer, indexed [output column, input row], with
            // one array per axis slot.
            double[,] hrX = new double[outColumns, inRows];
            double[,] hrY = new double[outColumns, inRows];
            double[,] hrXP = new double[outColumns, inRows];
            double[,] hrYP = new double[outColumns, inRows];
            double[,] xa = new double[outColumns, inRows];
            double[,] ya = new double[outColumns, inRows];
            // Row-pass results indexed [input layer, axis slot 0–5, output row, output column].
            // All six slots are always filled, even when axes is smaller.
            double[,,,] zr = new double[inLayers, 6, outRows, outColumns];

            // Per-row buffers for the column pass. rrXs holds the sample positions 0 to inColumns
            // − 1, which are ascending as the Sorted interpolation calls require.
            double[] rrXs = new double[inColumns];
            double[] rrXx = new double[inColumns];
            double[] rrXp = new double[inColumns];
            double[] rrYp = new double[inColumns];
            double[] rrXa = new double[inColumns];
            double[] rrYa = new double[inColumns];
            double[] zrXa = new double[inColumns];

            // Per-column buffers for the row pass, with rrYs holding positions 0 to inRows − 1.
            double[] rrYs = new double[inRows];
            double[] rrYy = new double[inRows];
            double[] rrYxR = new double[inRows];
            double[] rrYyR = new double[inRows];
            double[] rrYxP = new double[inRows];
            double[] rrYyP = new double[inRows];
            double[] zrYa = new double[inRows];

            for (int mag = 0; mag < fieldCorrection.Magnifications; mag++)
            {
                // Clamps the source magnification, so a source with fewer magnifications than the
                // target reuses its last one. For example, a one-magnification source feeds every
                // target magnification from magnification 0.
                fieldCorrectionCopy.ActiveMagnification = Math.Min(fieldCorrectionCopy.Magnifications - 1, mag);
                fieldCorrection.ActiveMagnification = mag;

                // The column and row passes run once per input layer. The layer pass afterwards
                // works across these per-layer results.
                for (int layer = 0; layer < inLayers; layer++)
                {
                    for (int row = 0; row < inRows; row++)
                    {
                        for (int column = 0; column < inColumns; column++)
                        {
                            rrXs[column] = column;
                            rrXx[column] = fieldCorrectionCopy[0, layer, row, column];
                            rrXp[column] = fieldCorrectionCopy[1, layer, row, column];
                            // Axes the correction does not have are filled with zero. Their
                            // interpolants are still built, but their results are neither checked
                            // for NaN nor written back. The buffer names do not follow the axis
                            // numbers: axis 2 goes to rrXa, axis 3 to rrYa, axis 4 to zrXa and
                            // axis 5 to rrYp.
                            rrXa[column] = axes > 2 ? fieldCorrectionCopy[2, layer, row, column] : 0;
                            rrYa[column] = axes > 3 ? fieldCorrectionCopy[3, layer, row, column] : 0;
                            zrXa[column] = axes > 4 ? fieldCorrectionCopy[4, layer, row, column] : 0;
                            rrYp[column] = axes > 5 ? fieldCorrectionCopy[5, layer, row, column] : 0;
                        }

                        Barycentric interpolationXs = Barycentric.InterpolateRationalFloaterHormannSorted(rrXs, rrXx, rationalOrderColumn);
                        Barycentric interpolationXp = Barycentric.InterpolateRationalFloaterHormannSorted(rrXs, rrXp, rationalOrderColumn);
                        Barycentric interpolationXa = Barycentric.InterpolateRationalFloaterHormannSorted(rrXs, rrXa, rationalOrderColumn);
                        Barycentric interpolationYa = Barycentric.InterpolateRationalFloaterHormannSorted(rrXs, rrYa, rationalOrderColumn);
                        Barycentric interpolationZa = Barycentric.InterpolateRationalFloaterHormannSorted(rrXs, zrXa, rationalOrderColumn);
                        Barycentric interpolationYp = Barycentric.InterpolateRationalFloaterHormannSorted(rrXs, rrYp, rationalOrderColumn);

                        // Evaluates each source row at the output column positions, which turns
                        // inRows × inColumns samples into inRows × outColumns samples for the row
                        // pass.
                        for (int column = 0; column < outColumns; column++)
                        {
                            double xInterpolated = start.x + column * mod.x;
                            hrX[column, row] = interpolationXs.Interpolate(xInterpolated);
                            hrY[column, row] = interpolationXp.Interpolate(xInterpolated);
                            hrXP[column, row] = interpolationXa.Interpolate(xInterpolated);
                            hrYP[column, row] = interpolationYa.Interpolate(xInterpolated);
                            xa[column, row] = interpolationZa.Interpolate(xInterpolated);
                            ya[column, row] = interpolationYp.Interpolate(xInterpolated);

                            // Only axes the correction has are checked for NaN. An exception here
                            // or in the later passes leaves fieldCorrection already recreated at
                            // the new size and only partly written.
                            if (double.IsNaN(hrX[column, row])
                                || double.IsNaN(hrY[column, row])
                                || (axes > 2 && double.IsNaN(hrXP[column, row]))
                                || (axes > 3 && double.IsNaN(hrYP[column, row]))
                                || (axes > 4 && double.IsNaN(xa[column, row]))
                                || (axes > 5 && double.IsNaN(ya[column, row])))
                            {
                                throw new NotFiniteNumberException();
                            }
                        }
                    }

                    // Second pass: for each output column, interpolates the column-pass values
                    // down the input rows and samples them at the output row positions.
                    for (int column = 0; column < outColumns; column++)
                    {
                        for (int row = 0; row < inRows; row++)
                        {
                            // Carries each axis to the same slot index in zr: hrX to 0, hrY to 1,
                            // hrXP to 2, hrYP to 3, xa to 4 and ya to 5.
                            rrYy[row] = hrX[column, row];
                            rrYyR[row] = hrY[column, row];
                            rrYyP[row] = hrXP[column, row];
                            rrYxP[row] = hrYP[column, row];
                            rrYxR[row] = xa[column, row];
                            zrYa[row] = ya[column, row];
                            rrYs[row] = row;
                        }

                        Barycentric interpolationYx = Barycentric.InterpolateRationalFloaterHormannSorted(rrYs, rrYy, rationalOrderRow);
                        Barycentric interpolationYR = Barycentric.InterpolateRationalFloaterHormannSorted(rrYs, rrYyR, rationalOrderRow);
                        Barycentric interpolationYP = Barycentric.InterpolateRationalFloaterHormannSorted(rrYs, rrYyP, rationalOrderRow);
                        Barycentric interpolationYy = Barycentric.InterpolateRationalFloaterHormannSorted(rrYs, rrYxP, rationalOrderRow);
                        Barycentric interpolationXr = Barycentric.InterpolateRationalFloaterHormannSorted(rrYs, rrYxR, rationalOrderRow);
                        Barycentric interpolationYr = Barycentric.InterpolateRationalFloaterHormannSorted(rrYs, zrYa, rationalOrderRow);

                        for (int row = 0; row < outRows; row++)
                        {
                            // Row position in input-index space, built from start.y and mod.y in
                            // the same way as the column position.
                            double yInterpolated = start.y + row * mod.y;
                            double xValue = interpolationYx.Interpolate(yInterpolated);
                            zr[layer, 0, row, column] = xValue;
                            double yValue = interpolationYR.Interpolate(yInterpolated);
                            zr[layer, 1, row, column] = yValue;
                            double xrValue = interpolationYP.Interpolate(yInterpolated);
                            zr[layer, 2, row, column] = xrValue;
                            double yrValue = interpolationYy.Interpolate(yInterpolated);
                            zr[layer, 3, row, column] = yrValue;
                            double xaValue = interpolationXr.Interpolate(yInterpolated);
                            zr[layer, 4, row, column] = xaValue;
                            double yaValue = interpolationYr.Interpolate(yInterpolated);
                            zr[layer, 5, row, column] = yaValue;

                            if (double.IsNaN(xValue)
                                || double.IsNaN(yValue)
                                || (axes > 2 && double.IsNaN(xrValue))
                                || (axes > 3 && double.IsNaN(yrValue))
                                || (axes > 4 && double.IsNaN(xaValue))
                                || (axes > 5 && double.IsNaN(yaValue)))
                            {
                                throw new NotFiniteNumberException();
                            }
                        }
                    }
                }

                // Buffers for the layer pass, allocated once per magnification and reused for
                // every grid point.
                double[] zrY = new double[inLayers];
                double[] rrZx = new double[inLayers];
                double[] rrZxP = new double[inLayers];
                double[] rrZyP = new double[inLayers];
                double[] rrZxR = new double[inLayers];
                double[] rrZyR = new double[inLayers];
                double[] rrZxA = new double[inLayers];

                for (int column = 0; column < outColumns; column++)
                {
                    for (int row = 0; row < outRows; row++)
                    {
                        // The layer pass is skipped when the layer count stays the same or
                        // collapses to one, and the window matches the full field within 0.001 on
                        // all three axes. The result does not depend on row or column, so it is
                        // the same at every grid point.
                        bool isLinear = inLayers == outLayers || outLayers == 1;
                        isLinear = isLinear && !(fieldSize - scale).Any(x => Math.Abs(x) > 0.001);
                        // A layer offset on a multi-layer grid also forces the layer pass.
                        isLinear = isLinear && !(inLayers > 1 && Math.Abs(fieldOffset.z) > 0.001);

                        if (!isLinear)
                        {
                            // Gathers the six axis slots for this grid point across all input
                            // layers, with layer positions 0 to inLayers − 1.
                            for (int layer = 0; layer < inLayers; layer++)
                            {
                                rrZx[layer] = zr[layer, 0, row, column];
                                rrZxP[layer] = zr[layer, 1, row, column];
                                rrZyP[layer] = zr[layer, 2, row, column];
                                rrZxR[layer] = zr[layer, 3, row, column];
                                rrZyR[layer] = zr[layer, 4, row, column];
                                rrZxA[layer] = zr[layer, 5, row, column];

                                zrY[layer] = layer;
                            }

                            Barycentric interpolationZs = Barycentric.InterpolateRationalFloaterHormannSorted(zrY, rrZx, rationalOrderLayer);
                            Barycentric interpolationZy = Barycentric.InterpolateRationalFloaterHormannSorted(zrY, rrZxP, rationalOrderLayer);
                            Barycentric interpolationZp = Barycentric.InterpolateRationalFloaterHormannSorted(zrY, rrZyP, rationalOrderLayer);
                            Barycentric interpolationZr = Barycentric.InterpolateRationalFloaterHormannSorted(zrY, rrZxR, rationalOrderLayer);
                            Barycentric interpolationZa = Barycentric.InterpolateRationalFloaterHormannSorted(zrY, rrZyR, rationalOrderLayer);
                            Barycentric interpolationZy2 = Barycentric.InterpolateRationalFloaterHormannSorted(zrY, rrZxA, rationalOrderLayer);

                            for (int layer = 0; layer < outLayers; layer++)
                            {
                                // Layer position in input-index space. With a single output layer,
                                // mod.z is 0 and only start.z is sampled.
                                double zInterpolated = start.z + layer * mod.z;

                                double zValue = interpolationZs.Interpolate(zInterpolated);
                                fieldCorrection[0, layer, row, column] = zValue;
                                double vyValue = interpolationZy.Interpolate(zInterpolated);
                                fieldCorrection[1, layer, row, column] = vyValue;
                                double xrValue = interpolationZp.Interpolate(zInterpolated);
                                // Values for axes the correction lacks are computed but not
                                // stored, so only the first axes slots of the grid are written.
                                if (axes > 2) fieldCorrection[2, layer, row, column] = xrValue;
                                double yrValue = interpolationZr.Interpolate(zInterpolated);
                                if (axes > 3) fieldCorrection[3, layer, row, column] = yrValue;
                                double xaValue = interpolationZa.Interpolate(zInterpolated);
                                if (axes > 4) fieldCorrection[4, layer, row, column] = xaValue;
                                double yaValue = interpolationZy2.Interpolate(zInterpolated);
                                if (axes > 5) fieldCorrection[5, layer, row, column] = yaValue;

                                if (double.IsNaN(zValue)
                                    || double.IsNaN(vyValue)
                                    || (axes > 2 && double.IsNaN(xrValue))
                                    || (axes > 3 && double.IsNaN(yrValue))
                                    || (axes > 4 && double.IsNaN(xaValue))
                                    || (axes > 5 && double.IsNaN(yaValue)))
                                {
                                    throw new NotFiniteNumberException();
                                }
                            }

                            continue;
                        }
                        else
                        {
                            // Direct copy from the row pass. The layer index is valid for zr
                            // because this branch is reached only when the layer counts match or
                            // there is a single output layer, which reads input layer 0.
                            for (int layer = 0; layer < outLayers; layer++)
                            {
                                for (int axis = 0; axis < axes; axis++)
                                {
                                    fieldCorrection[axis, layer, row, column] = zr[layer, axis, row, column];
                                }
                            }
                        }
                    }
                }


            }

            // Restores the state saved before the magnification loop, because the loop leaves
            // ActiveMagnification at the last magnification it processed.
            fieldCorrection.ActiveLayer = oldLayer;
            fieldCorrection.ActiveMagnification = oldMagnification;
        }
        /// <summary>
        /// Fills missing cells and resamples only axes 0 and 1, using evenly spaced positions with
        /// no subfield bounds. The input is copied element by element into a new array before the
        /// fill. Rows, Columns, Layers and Magnifications give the output shape. Axes beyond the
        /// first two come back as zero, because the result array starts zeroed and only the first
        /// two axes are written.
        /// </summary>
        public static double[,,,,] InterpolatePowerError(double?[,,,,] errors, int Rows, int Columns, int Layers, int Magnifications, bool extrapolateSubfield = true)
        {
            int axes = errors.GetLength(0);


            double?[,,,,] copy = new double?[axes, errors.GetLength(1), errors.GetLength(2), errors.GetLength(3), errors.GetLength(4)];

            for (int axis = 0; axis < axes; axis++)
            {
                for (int mag = 0; mag < errors.GetLength(1); mag++)
                {
                    for (int layer = 0; layer < errors.GetLength(2); layer++)
                    {
                        for (int row = 0; row < errors.GetLength(3); row++)
                        {
                            for (int column = 0; column < errors.GetLength(4); column++)
                            {
                                copy[axis, mag, layer, row, column] = errors[axis, mag, layer, row, column];
                            }
                        }
                    }
                }
            }

            // The positional true is the onlyXY argument of the private overload. The null
            // arguments leave the layer and magnification positions evenly spaced and turn off the
            // bounds-based sample placement.
            double[,,,,] interpolated = InterpolateError(FillNullable(copy), Rows, Columns, Layers, null, Magnifications, null, null, null, null, true, extrapolateSubfield: extrapolateSubfield);

            double[,,,,] ret = new double[axes, Magnifications, Layers, Rows, Columns];

            for (int axis = 0; axis < axes; axis++)
            {
                for (int mag = 0; mag < Magnifications; mag++)
                {
                    for (int layer = 0; layer < Layers; layer++)
                    {
                        for (int row = 0; row < Rows; row++)
                        {
                            for (int column = 0; column < Columns; column++)
                            {
                                ret[axis, mag, layer, row, column] = interpolated[axis, mag, layer, row, column];
                            }
                        }
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Fills missing cells and resamples every axis. If expectedBottomLeft is given,
        /// expectedTopRight and fieldSize must be given too, or the .Value reads throw
        /// InvalidOperationException. The bounds are field coordinates centred on zero, so
        /// −fieldSize / 2 maps to index 0.
        /// </summary>
        public static double[,,,,] InterpolateError(double?[,,,,] errors, int Rows, int Columns, int Layers, double[] LayersSelected, int Magnifications, double[] MagnificationsSelected, dvec2? expectedBottomLeft = null, dvec2? expectedTopRight = null, dvec2? fieldSize = null, bool extrapolateSubfield = true)
        {
            return InterpolateError(FillNullable(errors), Rows, Columns, Layers, LayersSelected, Magnifications, MagnificationsSelected, expectedBottomLeft, expectedTopRight, fieldSize, false, extrapolateSubfield: extrapolateSubfield);
        }

        /// <summary>
        /// Holds the source array and its row and column counts so that the local functions of
        /// FillNullable can check their indices against them.
        /// </summary>
        private struct ErrorData
        {
            public int rows;
            public double?[,,,,] errors;
            public int columns;
        }

        /// <summary>
        /// Returns a dense copy of errors. Known cells are copied as they are. Each null cell gets
        /// an inverse-distance-weighted blend of up to three values, all read only from originally
        /// known cells and never from cells filled earlier: the nearest known value in the same
        /// column, the nearest in the same row, and the diagonal cell where those two meet.
        /// </summary>
        private static double[,,,,] FillNullable(double?[,,,,] errors)
        {
            ErrorData data = new()
            {
                errors = errors,
                columns = errors.GetLength(4),
            };
            data.rows = data.errors.GetLength(3);

            int layers = data.errors.GetLength(2);
            int mags = data.errors.GetLength(1);
            int axes = data.errors.GetLength(0);

            double[,,,,] mapping = new double[axes, mags, layers, data.rows, data.columns];

            for (int axis = 0; axis < axes; axis++)
            {
                for (int mag = 0; mag < mags; mag++)
                {
                    for (int layer = 0; layer < layers; layer++)
                    {
                        for (int row = 0; row < data.rows; row++)
                        {
                            for (int column = 0; column < data.columns; column++)
                            {
                                if (data.errors[axis, mag, layer, row, column].HasValue)
                                {
                                    mapping[axis, mag, layer, row, column] = data.errors[axis, mag, layer, row, column].Value;
                                    continue;
                                }

                                // Centre indices decide which side is searched first. With 5 rows,
                                // rowCenter is 2.
                                int rowCenter = (data.rows - 1) / 2;
                                int columnCenter = (data.columns - 1) / 2;

                                double errorX = double.NaN;
                                double errorY = double.NaN;
                                double errorXY = 0;
                                double weightX = double.NaN;
                                double weightY = double.NaN;
                                double weightXY = 0;

                                int targetRow = 0;
                                int distanceY = 0;

                                // Searches outward one step at a time and tries the side toward
                                // the centre first, so on equal distances the more central
                                // neighbour wins. Offset 0 probes the null cell itself, which
                                // never matches.
                                int directionRow = row >= rowCenter ? -1 : 1;
                                for (int offset = 0; offset < data.rows; offset++)
                                {
                                    if (ProcessRow(row + directionRow * offset, errors, axis, mag, layer, row, column, ref errorY, ref targetRow, ref distanceY, ref weightY))
                                    {
                                        break;
                                    }
                                    if (ProcessRow(row - directionRow * offset, errors, axis, mag, layer, row, column, ref errorY, ref targetRow, ref distanceY, ref weightY))
                                    {
                                        break;
                                    }
                                }

                                // Same centre-first search along the row. It uses targetRow and
                                // distanceY from the column search, so the row search must run
                                // first.
                                int directionColumn = column >= columnCenter ? -1 : 1;
                                for (int offset = 0; offset < data.columns; offset++)
                                {
                                    if (ProcessColumn(column + directionColumn * offset, errors, axis, mag, layer, row, column, targetRow, distanceY, ref errorX, ref weightX, ref errorXY, ref weightXY))
                                    {
                                        break;
                                    }
                                    if (ProcessColumn(column - directionColumn * offset, errors, axis, mag, layer, row, column, targetRow, distanceY, ref errorX, ref weightX, ref errorXY, ref weightXY))
                                    {
                                        break;
                                    }


                                }

                                // Example: a 5×5 grid, cell (1,1) null, (2,1) and (1,2) null,
                                // (0,1) = 2, (1,0) = 4 and (0,0) = 6. The blend is (4·1 + 2·1 +
                                // 6·0.707) / (1 + 1 + 0.707) ≈ 3.78. If the cell's column or row
                                // holds no known value, weightY or weightX stays NaN and so does
                                // the result.
                                mapping[axis, mag, layer, row, column] = (errorX * weightX + errorY * weightY + errorXY * weightXY) / (weightX + weightY + weightXY);
                            }
                        }
                    }
                }
            }

            return mapping;

            // Returns true at the first known value in the cell's column. It records that row, its
            // value and its signed distance, and sets the weight to the inverse of that distance.
            // Indices outside the grid are rejected so the search can run past either edge.
            bool ProcessRow(int index, double?[,,,,] errors, int axis, int mag, int layer, int row, int column, ref double errorY, ref int targetRow, ref int distanceY, ref double weightY)
            {
                if (index >= data.rows || index < 0)
                {
                    return false;
                }

                if (errors[axis, mag, layer, index, column].HasValue)
                {
                    targetRow = index;
                    errorY = errors[axis, mag, layer, index, column].Value;
                    distanceY = index - row;
                    weightY = Math.Abs(1d / distanceY);
                    return true;
                }

                return false;
            }
            // Returns true at the first known value in the cell's row and sets weightX to the
            // inverse column distance. When the cell at the row found by ProcessRow in that column
            // is also known, it adds that diagonal value with the inverse Euclidean distance as
            // its weight.
            bool ProcessColumn(int index, double?[,,,,] errors, int axis, int mag, int layer, int row, int column, int targetRow, int distanceY, ref double errorX, ref double weightX, ref double errorXY, ref double weightXY)
            {
                if (index >= data.columns || index < 0)
                {
                    return false;
                }

                if (errors[axis, mag, layer, row, index].HasValue)
                {
                    errorX = errors[axis, mag, layer, row, index].Value;
                    int distanceX = index - column;
                    weightX = Math.Abs(1d / distanceX);
                    if (errors[axis, mag, layer, targetRow, index].HasValue)
                    {
                        errorXY = errors[axis, mag, layer, targetRow, index].Value;
                        weightXY = 1d / Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
                    }
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Separable resampling, done for each axis in turn. Columns are resampled for every
        /// magnification, layer and row, then rows, then layers, and finally magnifications fill
        /// the result. Output sample k on each axis sits at input index k × (in − 1) / (out − 1),
        /// so both grids span the same extent.
        /// </summary>
        private static double[,,,,] InterpolateError(double[,,,,] errors, int Rows, int Columns, int Layers, double[] LayersSelected, int Magnifications, double[] MagnificationsSelected, dvec2? expectedBottomLeft, dvec2? expectedTopRight, dvec2? fieldSize, bool onlyXY, bool extrapolateSubfield)
        {
            int axes = errors.GetLength(0);
            double[,,,,] interpolated = new double[axes, Magnifications, Layers, Rows, Columns];

            int inRows = errors.GetLength(3);
            int inColumns = errors.GetLength(4);
            int inLayers = errors.GetLength(2);
            int inMags = errors.GetLength(1);

            int outRows = Rows;
            int outColumns = Columns;
            int outLayers = Layers;
            int outMags = Magnifications;

            // These factors convert an output index into an input index. Example: 5 input and 9
            // output columns give 0.5, so output column 3 samples input position 1.5.
            double columnScalar = (inColumns - 1) / (double)(outColumns - 1);
            double rowScalar = (inRows - 1) / (double)(outRows - 1);
            double layerScalar = (inLayers - 1) / (double)(outLayers - 1);
            double magScalar = (inMags - 1) / (double)(outMags - 1);

            double[,] interpolatedColumn = new double[outColumns, inRows];
            // Intermediate arrays keep all input magnifications, so the magnification pass can run
            // once every magnification has been through the layer pass.
            double[,,,] interpolatedRow = new double[inMags, inLayers, outRows, outColumns];
            double[,,,] interpolatedLayer = new double[inMags, outLayers, outRows, outColumns];

            double[] sX = new double[inColumns];
            double[] vX = new double[inColumns];

            for (int axis = 0; axis < (onlyXY ? 2 : axes); axis++)
            {
                for (int magIndex = 0; magIndex < inMags; magIndex++)
                {
                    for (int layer = 0; layer < inLayers; layer++)
                    {
                        for (int row = 0; row < inRows; row++)
                        {
                            for (int column = 0; column < inColumns; column++)
                            {
                                if (expectedBottomLeft.HasValue)
                                {
                                    double bl = expectedBottomLeft.Value.x;
                                    double tr = expectedTopRight.Value.x;
                                    double scale = fieldSize.Value.x;
                                    // Places input sample c at its field position, converted to
                                    // index scale over the whole field. Example: scale 100, bl
                                    // −25, tr 25 and 5 input columns put column 0 at (0.5 − 0.25)
                                    // × 4 = 1 and column 4 at 3. Outputs at 0 to 4 then
                                    // extrapolate outside 1 to 3. The positions must ascend, so tr
                                    // has to exceed bl.
                                    sX[column] = ((0.5 + (bl + column / (double)(inColumns - 1) * (tr - bl)) / scale) * (inColumns - 1));
                                }
                                else
                                {
                                    sX[column] = column;
                                }

                                vX[column] = errors[axis, magIndex, layer, row, column];
                            }

                            // Fewer than 5 columns use a linear spline and 5 or more use an Akima
                            // spline; MathNet's Akima interpolation needs at least five points.
                            IInterpolation rrXp = inColumns < 5 ? LinearSpline.InterpolateSorted(sX, vX) : CubicSpline.InterpolateAkimaSorted(sX, vX);

                            for (int column = 0; column < outColumns; column++)
                            {
                                double columnSampled = column * columnScalar;

                                // When extrapolateSubfield is false and all three bounds are set,
                                // an output column becomes 0 if its next neighbour lies left of bl
                                // or its previous neighbour lies right of tr. Example: size 100,
                                // 11 outputs at −50 to 50 and bounds ±25 keep columns 2 to 8, one
                                // step beyond the window, and zero the rest.
                                double value = !extrapolateSubfield && (expectedBottomLeft.HasValue && expectedTopRight.HasValue && fieldSize.HasValue && (!(E2(true, column) >= expectedBottomLeft.Value.x) || !(E2(false, column) <= expectedTopRight.Value.x)))
                                    ? 0
                                    : rrXp.Interpolate(columnSampled);

                                interpolatedColumn[column, row] = value;

                                if (double.IsNaN(value))
                                {
                                    throw new NotFiniteNumberException();
                                }
                            }
                        }

                        for (int column = 0; column < outColumns; column++)
                        {
                            double[] rrY = new double[inRows];
                            double[] zrY = new double[inRows];

                            for (int row = 0; row < inRows; row++)
                            {
                                if (expectedBottomLeft.HasValue)
                                {
                                    double bl = expectedBottomLeft.Value.y;
                                    double tr = expectedTopRight.Value.y;
                                    double scale = fieldSize.Value.y;
                                    rrY[row] = ((0.5 + (bl + row / (double)(inRows - 1) * (tr - bl)) / scale) * (inRows - 1));
                                }
                                else
                                {
                                    rrY[row] = row;
                                }
                                zrY[row] = interpolatedColumn[column, row];
                            }

                            for (int row = 0; row < outRows; row++)
                            {
                                double rowSampled = row * rowScalar;

                                // For rows the threshold is inclusive, so exactly 5 rows still
                                // take the linear spline, unlike the column pass.
                                IInterpolation value = inRows <= 5 || zrY.Length <= 5 ? LinearSpline.InterpolateSorted(rrY, zrY) : CubicSpline.InterpolateAkimaSorted(rrY, zrY);

                                // Applies the same one-step-margin zeroing rule along rows, using
                                // E and expectedBottomLeft.y and expectedTopRight.y.
                                interpolatedRow[magIndex, layer, row, column] = !extrapolateSubfield && (expectedBottomLeft.HasValue && expectedTopRight.HasValue && fieldSize.HasValue && (!(E(true, row) >= expectedBottomLeft.Value.y) || !(E(false, row) <= expectedTopRight.Value.y))) ? 0 : value.Interpolate(rowSampled);

                                if (double.IsNaN(interpolatedRow[magIndex, layer, row, column]))
                                {
                                    throw new NotFiniteNumberException();
                                }
                            }
                        }
                    }

                    for (int row = 0; row < outRows; row++)
                    {
                        for (int column = 0; column < outColumns; column++)
                        {
                            double[] yV = new double[inLayers];
                            double[] xS = new double[inLayers];

                            // Layers are interpolated only when the counts differ and there is
                            // more than one input layer. A single input layer is copied to every
                            // output layer, and equal counts are copied one to one.
                            if (inLayers != outLayers && inLayers != 1)
                            {
                                for (int layer = 0; layer < inLayers; layer++)
                                {
                                    yV[layer] = interpolatedRow[magIndex, layer, row, column];

                                    // LayersSelected gives, for each input layer, the output-layer
                                    // index it corresponds to, and it must ascend. Example: 3
                                    // input and 5 output layers give layerScalar 0.5, and [0, 2,
                                    // 4] yields positions 0, 1, 2, sampled at 0, 0.5, …, 2.
                                    xS[layer] = LayersSelected != null && LayersSelected.Length > 0 ? LayersSelected[layer] * layerScalar : layer;
                                }

                                // The spline choice here depends on the input column count as well
                                // as the layer count, so a grid of 5 or fewer columns always gets
                                // a linear spline along layers.
                                IInterpolation rrLa = inColumns <= 5 || yV.Length <= 5 ? LinearSpline.InterpolateSorted(xS, yV) : CubicSpline.InterpolateAkimaSorted(xS, yV);

                                for (int layer = 0; layer < outLayers; layer++)
                                {
                                    double layerSampled = layer * layerScalar;
                                    double value = rrLa.Interpolate(layerSampled);

                                    interpolatedLayer[magIndex, layer, row, column] = value;

                                    if (double.IsNaN(value))
                                    {
                                        throw new NotFiniteNumberException();
                                    }
                                }
                            }
                            else
                            {
                                if (inLayers == 1)
                                {
                                    for (int layer = 0; layer < outLayers; layer++)
                                    {
                                        interpolatedLayer[magIndex, layer, row, column] = interpolatedRow[magIndex, 0, row, column];
                                    }
                                }
                                else
                                {
                                    for (int layer = 0; layer < outLayers; layer++)
                                    {
                                        interpolatedLayer[magIndex, layer, row, column] = interpolatedRow[magIndex, layer, row, column];
                                    }
                                }
                            }
                        }
                    }
                }

                double[] yVM = new double[inMags];
                double[] xSM = new double[inMags];

                for (int layer = 0; layer < outLayers; layer++)
                {
                    for (int row = 0; row < outRows; row++)
                    {
                        for (int column = 0; column < outColumns; column++)
                        {
                            // Magnifications follow the same rules as layers: they are
                            // interpolated only when the counts differ and there is more than one
                            // input, a single input is broadcast, and equal counts are copied.
                            // MagnificationsSelected maps input magnifications to output indices
                            // in the same way as LayersSelected.
                            if (inMags != outMags && inMags != 1)
                            {
                                for (int magIndex = 0; magIndex < inMags; magIndex++)
                                {
                                    yVM[magIndex] = interpolatedLayer[magIndex, layer, row, column];

                                    xSM[magIndex] = MagnificationsSelected != null && MagnificationsSelected.Length > 0
                                        ? MagnificationsSelected[magIndex] * magScalar
                                        : magIndex;
                                }

                                IInterpolation rrMag = inColumns <= 5 || yVM.Length <= 5 ? LinearSpline.InterpolateSorted(xSM, yVM) : CubicSpline.InterpolateAkimaSorted(xSM, yVM);

                                for (int magIndex = 0; magIndex < outMags; magIndex++)
                                {
                                    double magSampled = magIndex * magScalar;
                                    double value = rrMag.Interpolate(magSampled);

                                    interpolated[axis, magIndex, layer, row, column] = value;

                                    if (double.IsNaN(value))
                                    {
                                        throw new NotFiniteNumberException();
                                    }
                                }
                            }
                            else
                            {
                                if (inMags == 1)
                                {
                                    for (int magIndex = 0; magIndex < outMags; magIndex++)
                                    {
                                        interpolated[axis, magIndex, layer, row, column] = interpolatedLayer[0, layer, row, column];
                                    }
                                }
                                else
                                {
                                    for (int magIndex = 0; magIndex < outMags; magIndex++)
                                    {
                                        interpolated[axis, magIndex, layer, row, column] = interpolatedLayer[magIndex, layer, row, column];
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return interpolated;

            // E and E2 give the field coordinate, centred on zero, of the output row or column
            // next to the given one. Passing true selects the next index and false the previous
            // one, clamped at the grid ends. They read fieldSize.Value, so they are called only
            // after fieldSize.HasValue has been checked.
            double E(bool lower, int row) => (-0.5 + (lower ? Math.Min(outRows - 1d, row + 1) : Math.Max(0, row - 1)) / (outRows - 1d)) * fieldSize.Value.y;
            double E2(bool lower, int column) => (-0.5 + (lower ? Math.Min(outColumns - 1d, column + 1) : Math.Max(0, column - 1)) / (outColumns - 1d)) * fieldSize.Value.x;
        }
    }
}
