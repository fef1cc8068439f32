/*
 * Evaluates a lattice of integer correction vectors by interpolation and can build the numerical
 * inverse of that lattice. The generic base holds the fixed-point constants, the grid size, the
 * optical parameters and a linear-scaling helper. The 3D class unpacks three 21-bit fields from
 * each 64-bit word of a correction file. It maps an input point onto the grid and interpolates
 * between the eight surrounding nodes, and it can also return a finite-difference gradient. Invert
 * finds the value range with a parallel min/max scan and fills a new grid that spans that range.
 * Each node is solved by per-axis Newton steps against this table, and TableToStream packs the
 * values back into 64-bit words.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using OBNELIN.SPICE3.Utils;
namespace OBNELIN.SPICE3
{
    class CorrectionConstants
    {
        /// <summary>
        /// Worked values: _MaxSignedBits = 524288 (2^19), _MaxUnsignedBits = 1048576 (2^20),
        /// _SignedBitsMask = 1048575 and _BitsMask = 2097151, which is the 21-bit field width used
        /// when packing three components into one ulong.
        /// </summary>
        protected internal const int _MaxSignedBits = 1 << 19,
            _MaxUnsignedBits = 1 << 20,
            _SignedBitsMask = _MaxUnsignedBits - 1,
            _BitsMask = 2 * _MaxUnsignedBits - 1;
        /// <summary>
        /// Serves both as the finite-difference step for the gradient and as the factor that turns
        /// that difference back into a Newton step in Invert.
        /// </summary>
        protected const double _epsilon = 1e-10;
    }

    /// <summary>
    /// Shared base of correction tables, where U is the floating-point point type used for lookups
    /// and V is the integer type stored per grid node.
    /// </summary>
    abstract class CorrectionTable<U, V> : CorrectionConstants, ICorrectionTable
        where U : IPointDouble
        where V : IPointInt
    {
        /// <summary>
        /// Flat node array with X varying fastest, then Y, then Z, so node (x,y,z) sits at x +
        /// y*dimX + z*dimX*dimY.
        /// </summary>
        protected V[] _correctionTable;
        /// <summary>
        /// _dimensions counts nodes per axis and _dimensionsLessOne counts cells per axis; the
        /// interpolation scales normalized input by the latter.
        /// </summary>
        protected V _dimensions, _dimensionsLessOne;
        public abstract bool Is4D { get; }
        public abstract ICorrectionTable Invert(int maxIterations, double tolerance);
        internal abstract U ConvertPoint(U point);
        public OpticalParameters Config { get; }
        /// <summary>
        /// Selects the offset used to turn the unsigned packed fields into signed values, both when
        /// reading and when writing.
        /// </summary>
        protected readonly bool _isInverse;

        /// <summary>
        /// The table is left null here, so a derived constructor must fill _correctionTable before
        /// any lookup.
        /// </summary>
        protected CorrectionTable(OpticalParameters parameters, V dimensions, V dimensionsLessOne, bool isInverse)
        {
            Config = parameters;
            _dimensions = dimensions;
            _dimensionsLessOne = dimensionsLessOne;
            _correctionTable = null;
            _isInverse = isInverse;
        }

        /// <summary>
        /// Builds the parameters for an inverse grid, choosing node counts from which axes actually
        /// have a nonzero value range in the forward table.
        /// </summary>
        protected static OpticalParameters GetInverseParams(OpticalParameters header, out Point4DInt dimensions, out Point4DInt dimensionsMinusOne, Point4DInt inverseDataRange)
        {
            // A single-layer axis gets zero cells, so its node count becomes 1 after the +1 below;
            // any other layer setting gives 1 << layers cells.
            int GetDimensionMinusOne(LAYERS layers) => layers == LAYERS.L1 ? 0 : 1 << (int)layers;

            // Works on a clone so the forward table's Config is not changed by the layer edits
            // below.
            header = header.Clone();

            var axes = Axes.None;
            if (inverseDataRange.X > 0)
                axes |= Axes.X;
            if (inverseDataRange.Y > 0)
                axes |= Axes.Y;
            if (inverseDataRange.Z > 0)
                axes |= Axes.Z;
            if (inverseDataRange.M > 0)
                axes |= Axes.ZoomZ;

            // Any axis combination not listed keeps the cloned layer settings as they are; when
            // all four axes vary, each axis gets the smaller L65 grid rather than L257.
            switch (axes)
            {
                case Axes.XY:
                    header.XLayers = LAYERS.L257;
                    header.YLayers = LAYERS.L257;
                    header.ZLayers = LAYERS.L1;
                    header.MLayers = LAYERS.L1;
                    break;

                case Axes.XYZ:
                    header.XLayers = LAYERS.L257;
                    header.YLayers = LAYERS.L257;
                    header.ZLayers = LAYERS.L257;
                    header.MLayers = LAYERS.L1;
                    break;

                case Axes.X | Axes.Y | Axes.ZoomZ:
                    header.XLayers = LAYERS.L257;
                    header.YLayers = LAYERS.L257;
                    header.ZLayers = LAYERS.L1;
                    header.MLayers = LAYERS.L257;
                    break;

                case Axes.X | Axes.Y | Axes.Z | Axes.ZoomZ:
                    header.XLayers = LAYERS.L65;
                    header.YLayers = LAYERS.L65;
                    header.ZLayers = LAYERS.L65;
                    header.MLayers = LAYERS.L65;
                    break;
            }

            dimensionsMinusOne = new Point4DInt(
                GetDimensionMinusOne(header.XLayers),
                GetDimensionMinusOne(header.YLayers),
                GetDimensionMinusOne(header.ZLayers),
                GetDimensionMinusOne(header.MLayers));
            // Node counts are one more than the cell counts, for example 0 cells gives 1 node.
            dimensions = dimensionsMinusOne + 1;

            return header;
        }
        /// <summary>
        /// Computes the linear map from [fromMin, fromMax] to [toMin, toMax], for example from
        /// -1..1 to -0.5..0.5 gives scale 0.5 and offset 0. An empty source range makes the scale
        /// infinite or NaN, so the map falls back to identity and returns false.
        /// </summary>
        protected static bool GetScaling(double fromMin, double fromMax, double toMin, double toMax, out double scale, out double offset)
        {
            var fromRange = fromMax - fromMin;
            var toRange = toMax - toMin;
            scale = toRange / fromRange;
            offset = -fromMin * scale + toMin;
            if (double.IsNaN(scale) || double.IsInfinity(scale) || double.IsNaN(offset) || double.IsInfinity(offset))
            {
                scale = 1;
                offset = 0;
                return false;
            }
            return true;
        }
        public abstract List<Stream> TableToStream();
    }

    partial class CorrectionTable3D : CorrectionTable<Point3D, Point3DInt>
    {
        public override bool Is4D => false;
        private static OpticalParameters GetInverseParams(CorrectionTable3D ch, out Point4DInt dimensions, out Point4DInt dimensionsMinusOne, out Point3DInt min, out Point3DInt max)
        {
            ch.FindMinMax(out min, out max);

            var inverseDataRange = max - min;

            return GetInverseParams(ch.Config, out dimensions, out dimensionsMinusOne, new Point4DInt(inverseDataRange.X, inverseDataRange.Y, inverseDataRange.Z, 0));
        }

        /// <summary>
        /// Node count per axis is (1 &lt;&lt; layers) + 1, for example a layer value of 2 gives 5
        /// nodes and 4 cells.
        /// </summary>
        internal CorrectionTable3D(CorrectionFile cf) : base(cf.Header, new Point3DInt()
        {
            X = Math.Max((1 << (int)cf.Header.XLayers) + 1, 1),
            Y = Math.Max((1 << (int)cf.Header.YLayers) + 1, 1),
            Z = Math.Max((1 << (int)cf.Header.ZLayers) + 1, 1)
        }, new Point3DInt()
        {
            X = Math.Max((1 << (int)cf.Header.XLayers) + 1, 1) - 1,
            Y = Math.Max((1 << (int)cf.Header.YLayers) + 1, 1) - 1,
            Z = Math.Max((1 << (int)cf.Header.ZLayers) + 1, 1) - 1
        }, cf.IsInverseCorrection)
        {
            if (cf.Is4D)
                throw new FormatException("Opening 4D correction file as 3D file is not supported!");

            // Each word holds X in bits 0-20, Y in bits 21-41 and Z in bits 42-62. Inverse tables
            // subtract 1048575 and forward tables subtract 524288, matching the offsets added in
            // TableToStream.
            _correctionTable = _isInverse ?
                (from n in cf.Read(0)
                 select new Point3DInt(
                     (int)(n & _BitsMask) - _SignedBitsMask,
                     (int)((n >> 21) & _BitsMask) - _SignedBitsMask,
                     (int)((n >> 42) & _BitsMask) - _SignedBitsMask
                     )).ToArray() :
                (from n in cf.Read(0)
                 select new Point3DInt(
                     (int)(n & _BitsMask) - _MaxSignedBits,
                     (int)((n >> 21) & _BitsMask) - _MaxSignedBits,
                     (int)((n >> 42) & _BitsMask) - _MaxSignedBits
                     )).ToArray();
        }

        /// <summary>
        /// Plain lookup that throws away the gradient.
        /// </summary>
        internal override Point3D ConvertPoint(Point3D point)
        {
            var dummy = Point3D.Zero;
            return ConvertPointAndGetGradient(point, false, ref dummy);
        }

        private Point3D ConvertPointAndGetGradient(Point3D point, bool calcGradient, ref Point3D gradient)
        {
            // Scales the input into normalized space, shifts it by 0.5 so the range -0.5..0.5
            // becomes 0..1, then multiplies by the cell count to get a grid coordinate.
            var scanner = new Point3D(
                (point.X * Config.InputScale.X + Config.InputOffset.X + 0.5) * _dimensionsLessOne.X,
                (point.Y * Config.InputScale.Y + Config.InputOffset.Y + 0.5) * _dimensionsLessOne.Y,
                (point.Z * Config.InputScale.Z + Config.InputOffset.Z + 0.5) * _dimensionsLessOne.Z);
            var idx = new Point3DInt();
            // Clamping to the last cell keeps idx+1 inside the grid. Points outside the grid
            // therefore get fractions below 0 or above 1 and are linearly extrapolated from the
            // edge cell.
            idx.X = Math.Max(0, Math.Min((int)scanner.X, _dimensionsLessOne.X - 1));
            idx.Y = Math.Max(0, Math.Min((int)scanner.Y, _dimensionsLessOne.Y - 1));
            idx.Z = Math.Max(0, Math.Min((int)scanner.Z, _dimensionsLessOne.Z - 1));
            var interp = new Point3D(
                scanner.X - idx.X,
                scanner.Y - idx.Y,
                scanner.Z - idx.Z);

            // Index of the lower corner; adding 1 gives the X neighbour and adding _dimensions.X
            // gives the Y neighbour.
            var locIdx = idx.X + idx.Y * _dimensions.X + idx.Z * _dimensions.X * _dimensions.Y;
            var val000 = _correctionTable[locIdx];
            var val100 = _correctionTable[locIdx + 1];
            locIdx = idx.X + (idx.Y + 1) * _dimensions.X + idx.Z * _dimensions.X * _dimensions.Y;
            var val010 = _correctionTable[locIdx];
            var val110 = _correctionTable[locIdx + 1];
            // With a single Z layer the upper Z neighbours reuse the same slice, so Z
            // interpolation has no effect there.
            locIdx = idx.X + idx.Y * _dimensions.X + (idx.Z + (_dimensionsLessOne.Z == 0 ? 0 : 1)) * _dimensions.X * _dimensions.Y;
            var val001 = _correctionTable[locIdx];
            var val101 = _correctionTable[locIdx + 1];
            locIdx = idx.X + (idx.Y + 1) * _dimensions.X + (idx.Z + (_dimensionsLessOne.Z == 0 ? 0 : 1)) * _dimensions.X * _dimensions.Y;
            var val011 = _correctionTable[locIdx];
            var val111 = _correctionTable[locIdx + 1];

            // Interpolates along X first, then Y, then Z.
            var val00 = (1d - interp.X) * val000 + interp.X * val100;
            var val10 = (1d - interp.X) * val010 + interp.X * val110;
            var val0 = (1d - interp.Y) * val00 + interp.Y * val10;
            var val01 = (1d - interp.X) * val001 + interp.X * val101;
            var val11 = (1d - interp.X) * val011 + interp.X * val111;
            var val1 = (1d - interp.Y) * val01 + interp.Y * val11;
            var val = (1d - interp.Z) * val0 + interp.Z * val1;

            if (calcGradient)
            {
                // Steps the grid coordinate by one epsilon of normalized input per axis.
                var dmyniscanner = scanner + _dimensionsLessOne * _epsilon;
                var dmyninterp = new Point3D(
                    dmyniscanner.X - idx.X,
                    dmyniscanner.Y - idx.Y,
                    dmyniscanner.Z - idx.Z);

                // The X derivative recomputes only the X blend with the shifted fraction and keeps
                // the original Y and Z fractions.
                var val00x = (1d - dmyninterp.X) * val000.X + dmyninterp.X * val100.X;
                var val01x = (1d - dmyninterp.X) * val001.X + dmyninterp.X * val101.X;
                var val10x = (1d - dmyninterp.X) * val010.X + dmyninterp.X * val110.X;
                var val11x = (1d - dmyninterp.X) * val011.X + dmyninterp.X * val111.X;
                var val0x = (1d - interp.Y) * val00x + interp.Y * val10x;
                var val1x = (1d - interp.Y) * val01x + interp.Y * val11x;
                var valx = (1d - interp.Z) * val0x + interp.Z * val1x;

                // The Y derivative starts from the already X-blended corners, so it only reblends
                // Y and then Z.
                var val0y = (1d - dmyninterp.Y) * val00.Y + dmyninterp.Y * val10.Y;
                var val1y = (1d - dmyninterp.Y) * val01.Y + dmyninterp.Y * val11.Y;
                var valy = (1d - interp.Z) * val0y + interp.Z * val1y;

                // The Z derivative only needs to reblend the two Y-blended slices.
                var val2z = (1d - dmyninterp.Z) * val0.Z + dmyninterp.Z * val1.Z;
                var valz = val2z;

                // Only the diagonal terms are kept, each being the change in one output component
                // for its own input axis. They are not divided by epsilon; Invert divides by
                // epsilon instead.
                gradient.X = valx - val.X;
                gradient.Y = valy - val.Y;
                gradient.Z = valz - val.Z;
            }
            return val;
        }

        private void FindMinMax(out Point3DInt min, out Point3DInt max)
        {
            // Splits the table into one block per processor of ceil(length / processors) entries,
            // for example 10 entries on 4 processors gives blocks of 3, 3, 3 and 1.
            var numOfProcessors = Environment.ProcessorCount;
            var blockSize = (int)Math.Ceiling((double)_correctionTable.Length / numOfProcessors);

            var mins = new Point3DInt[numOfProcessors];
            var maxs = new Point3DInt[numOfProcessors];

            System.Threading.Tasks.Parallel.For(0, numOfProcessors,
                i =>
                {
                    var start = Math.Min(i * blockSize, _correctionTable.Length);
                    var count = blockSize;

                    // Trailing blocks past the end are clamped to length 0, and their sentinel
                    // results do not affect the merge below.
                    if (start + count > _correctionTable.Length)
                        count = _correctionTable.Length - start;

                    FindMinMax(new ArraySegment<Point3DInt>(_correctionTable, start, count), out mins[i], out maxs[i]);
                });

            // Merges the block results by taking the minimum of the block minima and the maximum
            // of the block maxima.
            FindMinMax(new ArraySegment<Point3DInt>(mins), out min, out _);
            FindMinMax(new ArraySegment<Point3DInt>(maxs), out _, out max);
        }

        /// <summary>
        /// Each component is tracked on its own, so min and max may combine components from
        /// different entries.
        /// </summary>
        private static void FindMinMax(ArraySegment<Point3DInt> segment, out Point3DInt min, out Point3DInt max)
        {
            int index = segment.Offset, endIndex = index + segment.Count;
            var array = segment.Array;

            // These sentinels are returned unchanged for an empty segment.
            min = new Point3DInt(int.MaxValue, int.MaxValue, int.MaxValue);
            max = new Point3DInt(int.MinValue, int.MinValue, int.MinValue);

            while (index < endIndex)
            {
                var val = array[index++];

                if (val.X < min.X)
                    min.X = val.X;

                if (val.X > max.X)
                    max.X = val.X;


                if (val.Y < min.Y)
                    min.Y = val.Y;

                if (val.Y > max.Y)
                    max.Y = val.Y;


                if (val.Z < min.Z)
                    min.Z = val.Z;

                if (val.Z > max.Z)
                    max.Z = val.Z;
            }
        }

        /// <summary>
        /// min and max, returned when the inverse table is constructed, set the value range the
        /// inverse grid must cover.
        /// </summary>
        public override ICorrectionTable Invert(int maxIterations, double tolerance)
        {
            var inverse = new CorrectionTable3D(this, out var min, out var max);

            // Table values are fixed point at 2^20 per unit. The inverse input scaling maps the
            // forward output range, in units, onto -0.5..0.5.
            GetScaling(min.X / (double)_MaxUnsignedBits, max.X / (double)_MaxUnsignedBits, -.5, 0.5, out var scaleX, out var offsetX);
            GetScaling(min.Y / (double)_MaxUnsignedBits, max.Y / (double)_MaxUnsignedBits, -.5, 0.5, out var scaleY, out var offsetY);
            GetScaling(min.Z / (double)_MaxUnsignedBits, max.Z / (double)_MaxUnsignedBits, -.5, 0.5, out var scaleZ, out var offsetZ);
            inverse.Config.InputScale = new Point4D(scaleX, scaleY, scaleZ, 0);
            inverse.Config.InputOffset = new Point4D(offsetX, offsetY, offsetZ, 0);

            var scales = new double[3];
            var offsets = new double[3];

            // Maps each inverse node index 0..cells onto min..max in raw table units. Axes without
            // cells keep scale and offset 0, so their target is 0.
            for (int i = 0; i < 3; i++)
                if (inverse._dimensionsLessOne[i] > 0)
                    GetScaling(0, inverse._dimensionsLessOne[i], min[i], max[i], out scales[i], out offsets[i]);
            
            var idxToScannerScale = new Point3D(scales[0], scales[1], scales[2]);
            var idxToScannerOffset = new Point3D(offsets[0], offsets[1], offsets[2]);

            // Z slices run in parallel; each slice writes only its own contiguous range of the
            // inverse array.
            System.Threading.Tasks.Parallel.For(0, inverse._dimensions.Z,
                idxZ =>
                {
                    var gradient = Point3D.Zero;
                    Point3D scannerLocation = default;
                    var sqrIdxYxXDim = idxZ * inverse._dimensions.X * inverse._dimensions.Y;
                    // res is kept across the nodes of a slice, so each node starts from the
                    // previous node's solution and only the first node starts at zero.
                    Point3D res = default;

                    scannerLocation.Z = idxZ * idxToScannerScale.Z + idxToScannerOffset.Z;
                    for (int idxY = 0; idxY < inverse._dimensions.Y; idxY++)
                    {
                        scannerLocation.Y = idxY * idxToScannerScale.Y + idxToScannerOffset.Y;
                        for (int idxX = 0; idxX < inverse._dimensions.X; idxX++)
                        {
                            scannerLocation.X = idxX * idxToScannerScale.X + idxToScannerOffset.X;
                            Point3D scannerOffset = default;

                            // Per-axis Newton iteration: each step is the residual divided by the
                            // gradient per unit input, i.e. gradient / epsilon.
                            for (int iterations = 0; iterations < maxIterations; iterations++)
                            {
                                var conv = ConvertPointAndGetGradient(res, true, ref gradient);
                                scannerOffset.X = (scannerLocation.X - conv.X) * (_epsilon / gradient.X);
                                scannerOffset.Y = (scannerLocation.Y - conv.Y) * (_epsilon / gradient.Y);
                                // Z is not iterated when this table has fewer than two Z cells.
                                scannerOffset.Z = _dimensionsLessOne.Z < 2 ? 0 : (scannerLocation.Z - conv.Z) * (_epsilon / gradient.Z);

                                // A zero gradient gives an infinite or NaN step, and such a step
                                // is replaced by no movement on that axis.
                                if (double.IsNaN(scannerOffset.X) || double.IsInfinity(scannerOffset.X))
                                    scannerOffset.X = 0;
                                if (double.IsNaN(scannerOffset.Y) || double.IsInfinity(scannerOffset.Y))
                                    scannerOffset.Y = 0;
                                if (double.IsNaN(scannerOffset.Z) || double.IsInfinity(scannerOffset.Z))
                                    scannerOffset.Z = 0;

                                // Stops once the summed absolute step is within tolerance;
                                // otherwise the node uses the result after maxIterations steps.
                                double offset = Math.Abs(scannerOffset.X) + Math.Abs(scannerOffset.Y) + Math.Abs(scannerOffset.Z);
                                res = res + scannerOffset;

                                if (offset <= tolerance)
                                    break;
                            }
                            // Stores the solution in fixed point at 2^20 per unit, clamped to
                            // ±1048575 so it fits the 21-bit inverse encoding. Nodes are written
                            // in the same X-fastest order that lookups use.
                            inverse._correctionTable[sqrIdxYxXDim++] = new Point3DInt(
                                Math.Max(-_SignedBitsMask, Math.Min((int)Math.Round(res.X * _MaxUnsignedBits), _SignedBitsMask)),
                                Math.Max(-_SignedBitsMask, Math.Min((int)Math.Round(res.Y * _MaxUnsignedBits), _SignedBitsMask)),
                                Math.Max(-_SignedBitsMask, Math.Min((int)Math.Round(res.Z * _MaxUnsignedBits), _SignedBitsMask)));
                        }
                    }
                });
            return inverse;
        }

        /// <summary>
        /// Writes one little-endian ulong per node into a single stream, using the layout the
        /// constructor reads.
        /// </summary>
        public override List<Stream> TableToStream()
        {
            var ms = new MemoryStream();

            using (var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, true))
            {
                // The addition binds tighter than &, so the offset is added first and then masked
                // to 21 bits; for example -5 in an inverse table is stored as 1048570.
                if (_isInverse)
                    foreach (var val in _correctionTable)
                        bw.Write(((ulong)(val.Z + _SignedBitsMask & _BitsMask) << 42) |
                                 ((ulong)(val.Y + _SignedBitsMask & _BitsMask) << 21) |
                                 (ulong)(val.X + _SignedBitsMask & _BitsMask));
                else
                    foreach (var val in _correctionTable)
                        bw.Write(((ulong)(val.Z + _MaxSignedBits & _BitsMask) << 42) |
                                 ((ulong)(val.Y + _MaxSignedBits & _BitsMask) << 21) |
                                 (ulong)(val.X + _MaxSignedBits & _BitsMask));
            }

            // The writer leaves the stream open, so it is rewound here for the caller to read from
            // the start.
            ms.Position = 0;
            return new List<Stream> { ms };
        }
    }
}
