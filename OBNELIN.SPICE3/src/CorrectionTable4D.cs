/*
 * Loads a four-axis correction grid from a CorrectionFile, evaluates it by quadrilinear
 * interpolation, builds an inverse grid numerically, and writes the grid back as two packed
 * streams. The constructor fills _correctionTable from two streams, X, Y and Z from the first and
 * M from the second, and flags the table when every raw M field is zero.
 * ConvertPointAndGetGradient is the shared evaluator: ConvertPoint calls it without a gradient,
 * while Invert calls it with finite-difference gradients for a per-axis Newton search at each
 * inverse node. When the zero-M flag is set, FindMinMax and Invert exchange the Z and M roles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{
	internal partial class CorrectionTable4D : CorrectionTable<Point4D, Point4DInt>
	{
		/// <summary>
		/// Set when every raw M field is zero, which includes an empty second stream; FindMinMax
		/// and Invert then exchange Z and M.
		/// </summary>
		private readonly bool _z0IsZoom;

		public override bool Is4D => true;

		/// <summary>
		/// Finds ch's value extremes and hands their spread, max - min, with ch.Config to the base
		/// overload; min and max are returned too.
		/// </summary>
		private static OpticalParameters GetInverseParams(CorrectionTable4D ch, out Point4DInt dimensions, out Point4DInt dimensionsMinusOne, out Point4DInt min, out Point4DInt max)
		{
			ch.FindMinMax(out min, out max);
			return GetInverseParams(ch.Config, out dimensions, out dimensionsMinusOne, max - min);
		}

		/// <summary>
		/// Each axis gets (1 &lt;&lt; layers) + 1 points, at least 1, and the second argument is
		/// that count minus one; a layer value of 4 gives 17 points and 16 spans.
		/// </summary>
		internal CorrectionTable4D(CorrectionFile cf)
			: base(cf.Header, new Point4DInt(Math.Max((1 << (int)cf.Header.XLayers) + 1, 1), Math.Max((1 << (int)cf.Header.YLayers) + 1, 1), Math.Max((1 << (int)cf.Header.ZLayers) + 1, 1), Math.Max((1 << (int)cf.Header.MLayers) + 1, 1)), new Point4DInt(Math.Max((1 << (int)cf.Header.XLayers) + 1, 1) - 1, Math.Max((1 << (int)cf.Header.YLayers) + 1, 1) - 1, Math.Max((1 << (int)cf.Header.ZLayers) + 1, 1) - 1, Math.Max((1 << (int)cf.Header.MLayers) + 1, 1) - 1), cf.IsInverseCorrection)
		{
			if (!cf.Is4D)
				throw new FormatException("Opening 3D correction file as 4D file is not supported!");
			// Each 64-bit word holds X, Y and Z as 21-bit fields at bit offsets 0, 21 and 42; the
			// bias subtracted differs for inverse tables, and TableToStream adds it back.
			_correctionTable = _isInverse
				? cf.Read(0).Select(n => new Point4DInt((int)(n & 2097151ul) - _SignedBitsMask, (int)(n >> 21 & 2097151ul) - _SignedBitsMask, (int)(n >> 42 & 2097151ul) - _SignedBitsMask, 0)).ToArray()
				: cf.Read(0).Select(n => new Point4DInt((int)(n & 2097151ul) - _MaxSignedBits, (int)(n >> 21 & 2097151ul) - _MaxSignedBits, (int)(n >> 42 & 2097151ul) - _MaxSignedBits, 0)).ToArray();
			int i = 0;
			bool z0IsZoom = true, isZ = true;
			foreach (var n in cf.Read(1))
			{
				var m = (int)(n & 2097151ul);
				if (m != 0)
					z0IsZoom = false;
				if (_correctionTable[i].Z != 0)
					isZ = false;
				_correctionTable[i++].M = _isInverse ? m - _SignedBitsMask : m - _MaxSignedBits;
			}
			if (z0IsZoom)
				_z0IsZoom = true;
			Console.WriteLine("z={0} M={1}", isZ, z0IsZoom);
			// Fewer M values than first-stream entries leave i short and are rejected here.
			if (i != _correctionTable.Length)
				throw new FormatException("Correction is invalid!");
		}

		internal override Point4D ConvertPoint(Point4D point)
		{
			var dummy = Point4D.Zero;
			return ConvertPointAndGetGradient(point, false, ref dummy);
		}

		/// <summary>
		/// With mIsZ set, the M gradient is taken on output Z and the returned M is replaced by
		/// output Z.
		/// </summary>
		private Point4D ConvertPointAndGetGradient(Point4D point, bool calcGradient, ref Point4D gradient, bool mIsZ = false)
		{
			// After scale and offset, -0.5 lands on index 0 and 0.5 on the last index; with 16
			// spans, 0.1 gives (0.1 + 0.5) * 16 = 9.6.
			Point4D rawIdx = new Point4D
			{
				X = (point.X * Config.InputScale.X + Config.InputOffset.X + 0.5) * _dimensionsLessOne.X,
				Y = (point.Y * Config.InputScale.Y + Config.InputOffset.Y + 0.5) * _dimensionsLessOne.Y,
				Z = (point.Z * Config.InputScale.Z + Config.InputOffset.Z + 0.5) * _dimensionsLessOne.Z,
				M = (point.M * Config.InputScale.M + Config.InputOffset.M + 0.5) * _dimensionsLessOne.M
			};
			// Clamping the base to one below the last index keeps every +1 neighbour in range;
			// outside the grid r leaves 0..1 and the cell is extrapolated, e.g. raw 17.6 with 16
			// spans gives base 15 and r 2.6.
			var baseIdx = new Point4DInt
			{
				X = Math.Max(0, Math.Min((int)rawIdx.X, _dimensionsLessOne.X - 1)),
				Y = Math.Max(0, Math.Min((int)rawIdx.Y, _dimensionsLessOne.Y - 1)),
				Z = Math.Max(0, Math.Min((int)rawIdx.Z, _dimensionsLessOne.Z - 1)),
				M = Math.Max(0, Math.Min((int)rawIdx.M, _dimensionsLessOne.M - 1))
			};
			var r = new Point4D(rawIdx.X - baseIdx.X, rawIdx.Y - baseIdx.Y, rawIdx.Z - baseIdx.Z, rawIdx.M - baseIdx.M);
			// X varies fastest, then Y, Z and M; each qN0/qN1 pair are X neighbours, and a Z or M
			// axis with one layer reuses the same slice instead of stepping past it.
			int idx = baseIdx.X + baseIdx.Y * _dimensions.X + baseIdx.Z * _dimensions.X * (_dimensions.Y) + baseIdx.M * _dimensions.X * (_dimensions.Y) * (_dimensions.Z), disp;
			var q00 = _correctionTable[idx];
			var q01 = _correctionTable[idx + 1];
			idx = baseIdx.X + (baseIdx.Y + 1) * _dimensions.X + baseIdx.Z * _dimensions.X * (_dimensions.Y) + baseIdx.M * _dimensions.X * (_dimensions.Y) * (_dimensions.Z);
			var q10 = _correctionTable[idx];
			var q11 = _correctionTable[idx + 1];
			idx = baseIdx.X + baseIdx.Y * _dimensions.X + (baseIdx.Z + (_dimensionsLessOne.Z == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) + baseIdx.M * _dimensions.X * (_dimensions.Y) * (_dimensions.Z);
			var q20 = _correctionTable[idx];
			var q21 = _correctionTable[idx + 1];
			idx = baseIdx.X + (baseIdx.Y + 1) * _dimensions.X + (baseIdx.Z + (_dimensionsLessOne.Z == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) + baseIdx.M * _dimensions.X * (_dimensions.Y) * (_dimensions.Z);
			var q30 = _correctionTable[idx];
			var q31 = _correctionTable[idx + 1];
			idx = baseIdx.X + baseIdx.Y * _dimensions.X + baseIdx.Z * _dimensions.X * (_dimensions.Y) + (baseIdx.M + (_dimensionsLessOne.M == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) * (_dimensions.Z);
			var q40 = _correctionTable[idx];
			var q41 = _correctionTable[idx + 1];
			idx = baseIdx.X + (baseIdx.Y + 1) * _dimensions.X + baseIdx.Z * _dimensions.X * (_dimensions.Y) + (baseIdx.M + (_dimensionsLessOne.M == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) * (_dimensions.Z);
			var q50 = _correctionTable[idx];
			var q51 = _correctionTable[idx + 1];
			idx = baseIdx.X + baseIdx.Y * _dimensions.X + (baseIdx.Z + (_dimensionsLessOne.Z == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) + (baseIdx.M + (_dimensionsLessOne.M == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) * (_dimensions.Z);
			var q60 = _correctionTable[idx];
			var q61 = _correctionTable[idx + 1];
			idx = baseIdx.X + (baseIdx.Y + 1) * _dimensions.X + (baseIdx.Z + (_dimensionsLessOne.Z == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) + (baseIdx.M + (_dimensionsLessOne.M == 0 ? 0 : 1)) * _dimensions.X * (_dimensions.Y) * (_dimensions.Z);
			var q70 = _correctionTable[idx];
			var q71 = _correctionTable[idx + 1];
			// Blends along X first, then Y, Z and M, giving the interpolated value p.
			var q0 = (1 - r.X) * q00 + r.X * q01;
			var q1 = (1 - r.X) * q10 + r.X * q11;
			var q2 = (1 - r.X) * q20 + r.X * q21;
			var q3 = (1 - r.X) * q30 + r.X * q31;
			var q4 = (1 - r.X) * q40 + r.X * q41;
			var q5 = (1 - r.X) * q50 + r.X * q51;
			var q6 = (1 - r.X) * q60 + r.X * q61;
			var q7 = (1 - r.X) * q70 + r.X * q71;
			var r0 = (1 - r.Y) * q0 + r.Y * q1;
			var r1 = (1 - r.Y) * q2 + r.Y * q3;
			var r2 = (1 - r.Y) * q4 + r.Y * q5;
			var r3 = (1 - r.Y) * q6 + r.Y * q7;
			var s0 = (1 - r.Z) * r0 + r.Z * r1;
			var s1 = (1 - r.Z) * r2 + r.Z * r3;
			var p = (1 - r.M) * s0 + r.M * s1;
			if (calcGradient)
			{
				// Shifts each index by epsilon of the full input range.
				var rawIdxDivDimMinus1 = rawIdx + _dimensionsLessOne * _epsilon;
				var relRawIdxR = new Point4D(rawIdxDivDimMinus1.X - baseIdx.X, rawIdxDivDimMinus1.Y - baseIdx.Y, rawIdxDivDimMinus1.Z - baseIdx.Z, rawIdxDivDimMinus1.M - baseIdx.M);
				// Each partial reuses the other axes' blends and re-interpolates only its own
				// axis, so gradient holds only the diagonal terms, each the output change for an
				// epsilon input step.
				var q0X = (1 - relRawIdxR.X) * q00.X + relRawIdxR.X * q01.X;
				var q1X = (1 - relRawIdxR.X) * q10.X + relRawIdxR.X * q11.X;
				var q2X = (1 - relRawIdxR.X) * q20.X + relRawIdxR.X * q21.X;
				var q3X = (1 - relRawIdxR.X) * q30.X + relRawIdxR.X * q31.X;
				var q4X = (1 - relRawIdxR.X) * q40.X + relRawIdxR.X * q41.X;
				var q5X = (1 - relRawIdxR.X) * q50.X + relRawIdxR.X * q51.X;
				var q6X = (1 - relRawIdxR.X) * q60.X + relRawIdxR.X * q61.X;
				var q7X = (1 - relRawIdxR.X) * q70.X + relRawIdxR.X * q71.X;
				var r0X = (1 - r.Y) * q0X + r.Y * q1X;
				var r1X = (1 - r.Y) * q2X + r.Y * q3X;
				var r2X = (1 - r.Y) * q4X + r.Y * q5X;
				var r3X = (1 - r.Y) * q6X + r.Y * q7X;
				var s0X = (1 - r.Z) * r0X + r.Z * r1X;
				var s1X = (1 - r.Z) * r2X + r.Z * r3X;
				var pX = (1 - r.M) * s0X + r.M * s1X;
				var r0Y = (1 - relRawIdxR.Y) * q0.Y + relRawIdxR.Y * q1.Y;
				var r1Y = (1 - relRawIdxR.Y) * q2.Y + relRawIdxR.Y * q3.Y;
				var r2Y = (1 - relRawIdxR.Y) * q4.Y + relRawIdxR.Y * q5.Y;
				var r3Y = (1 - relRawIdxR.Y) * q6.Y + relRawIdxR.Y * q7.Y;
				var s0Y = (1 - r.Z) * r0Y + r.Z * r1Y;
				var s1Y = (1 - r.Z) * r2Y + r.Z * r3Y;
				var pY = (1 - r.M) * s0Y + r.M * s1Y;
				var s0Z = (1 - relRawIdxR.Z) * r0.Z + relRawIdxR.Z * r1.Z;
				var s1Z = (1 - relRawIdxR.Z) * r2.Z + relRawIdxR.Z * r3.Z;
				var pZ = (1 - r.M) * s0Z + r.M * s1Z;
				var pB = mIsZ ? (1 - relRawIdxR.M) * s0.Z + relRawIdxR.M * s1.Z : (1 - relRawIdxR.M) * s0.M + relRawIdxR.M * s1.M;
				gradient.X = pX - p.X;
				gradient.Y = pY - p.Y;
				gradient.Z = pZ - p.Z;
				gradient.M = pB - (mIsZ ? p.Z : p.M);
			}
			if (mIsZ)
				p.M = p.Z;
			return p;
		}

		/// <summary>
		/// The table is split into one block per processor, and each block's extremes are reduced
		/// in parallel. The last block is cut short at the end of the table. When the table has
		/// fewer entries than processors, some blocks start at the end and are empty.
		/// </summary>
		private void FindMinMax(out Point4DInt min, out Point4DInt max)
		{
			// Rounding up lets the blocks cover the table; 10 entries over 4 processors give
			// blocks of 3, 3, 3 and 1.
			int processorCount = Environment.ProcessorCount, blockSize = (int)Math.Ceiling((double)_correctionTable.Length / processorCount);
			var mins = new Point4DInt[processorCount];
			var maxs = new Point4DInt[processorCount];
			Parallel.For(0, processorCount, i =>
			{
				var blockStart = Math.Min(i * blockSize, _correctionTable.Length);
				var blockCount = blockSize;
				if (blockStart + blockCount > _correctionTable.Length)
					blockCount = _correctionTable.Length - blockStart;
				FindMinMax(new ArraySegment<Point4DInt>(_correctionTable, blockStart, blockCount), out mins[i], out maxs[i]);
			});
			// An empty block contributes int.MaxValue and int.MinValue sentinels, which lose every
			// comparison against real values.
			FindMinMax(new ArraySegment<Point4DInt>(mins), out min, out var _);
			FindMinMax(new ArraySegment<Point4DInt>(maxs), out _, out max);
			// Puts the extremes in the Z/M order Invert works in when the zero-M flag is set.
			if (_z0IsZoom)
			{
				int swap = min.M;
				min.M = min.Z;
				min.Z = swap;
				swap = max.M;
				max.M = max.Z;
				max.Z = swap;
			}
		}

		private static void FindMinMax(ArraySegment<Point4DInt> segment, out Point4DInt min, out Point4DInt max)
		{
			int i = segment.Offset, l = i + segment.Count;
			var arr = segment.Array;
			min = new Point4DInt(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue);
			max = new Point4DInt(int.MinValue, int.MinValue, int.MinValue, int.MinValue);
			while (i < l)
			{
				var c = arr[i++];
				if (c.X < min.X)
					min.X = c.X;
				if (c.X > max.X)
					max.X = c.X;
				if (c.Y < min.Y)
					min.Y = c.Y;
				if (c.Y > max.Y)
					max.Y = c.Y;
				if (c.Z < min.Z)
					min.Z = c.Z;
				if (c.Z > max.Z)
					max.Z = c.Z;
				if (c.M < min.M)
					min.M = c.M;
				if (c.M > max.M)
					max.M = c.M;
			}
		}

		public override ICorrectionTable Invert(int maxIterations, double tolerance)
		{
			// With the flag set, the inverse ends with one Z axis taken from M, so this table may
			// not have several points on both Z and M.
			if (_z0IsZoom && _dimensions.Z > 1 && _dimensions.M > 1)
				throw new NotSupportedException("Inverting correction file is not possible, because there are zLayers and mLayers but only one zTable exists.");
			var inverse = new CorrectionTable4D(this, out var scannerMin, out var scannerMax);
			// Scanner extremes are divided by 1048576, the factor used when storing results below,
			// and paired with -0.5..0.5, the range ConvertPointAndGetGradient spreads over the
			// grid.
			GetScaling((double)scannerMin.X / 1048576.0, (double)scannerMax.X / 1048576.0, -0.5, 0.5, out double xInitScale, out double xInitOffset);
			GetScaling((double)scannerMin.Y / 1048576.0, (double)scannerMax.Y / 1048576.0, -0.5, 0.5, out double yInitScale, out double yInitOffset);
			GetScaling((double)scannerMin.Z / 1048576.0, (double)scannerMax.Z / 1048576.0, -0.5, 0.5, out double zInitScale, out double zInitOffset);
			GetScaling((double)scannerMin.M / 1048576.0, (double)scannerMax.M / 1048576.0, -0.5, 0.5, out double mInitScale, out double mInitOffset);
			inverse.Config.InputScale = new Point4D(xInitScale, yInitScale, zInitScale, mInitScale);
			inverse.Config.InputOffset = new Point4D(xInitOffset, yInitOffset, zInitOffset, mInitOffset);
			var idxToScannerScale = new double[4];
			var idxToScannerOffset = new double[4];
			// An axis with a single point keeps scale and offset 0, so its scanner coordinate
			// stays 0.
			for (int i = 0; i < 4; ++i)
				if (inverse._dimensionsLessOne[i] > 0)
					GetScaling(0, inverse._dimensionsLessOne[i], scannerMin[i], scannerMax[i], out idxToScannerScale[i], out idxToScannerOffset[i]);
			var idxToScannerScale4D = new Point4D(idxToScannerScale[0], idxToScannerScale[1], idxToScannerScale[2], idxToScannerScale[3]);
			var idxToScannerOffset4D = new Point4D(idxToScannerOffset[0], idxToScannerOffset[1], idxToScannerOffset[2], idxToScannerOffset[3]);
			// Each (M, Z) task fills its own run of X * Y entries starting at idx, so no two tasks
			// write the same element.
			Parallel.For(0, inverse._dimensions.M, idxM =>
			{
				Parallel.For(0, inverse._dimensions.Z, idxZ =>
				{
					// inversePoint is not reset between nodes, so each search starts from the
					// previous node's result in the slice.
					Point4D gradient = new Point4D(), scanner = new Point4D(), inversePoint = new Point4D();
					scanner.Z = idxZ * idxToScannerScale4D.Z + idxToScannerOffset4D.Z;
					scanner.M = idxM * idxToScannerScale4D.M + idxToScannerOffset4D.M;
					int idx = idxZ * inverse._dimensions.X * inverse._dimensions.Y + idxM * inverse._dimensions.X * inverse._dimensions.Y * inverse._dimensions.Z;
					for (int idxY = 0; idxY < inverse._dimensions.Y; ++idxY)
					{
						scanner.Y = idxY * idxToScannerScale4D.Y + idxToScannerOffset4D.Y;
						for (int idxX = 0; idxX < inverse._dimensions.X; ++idxX)
						{
							scanner.X = idxX * idxToScannerScale4D.X + idxToScannerOffset4D.X;
							var delta = new Point4D();
							for (int iteration = 0; iteration < maxIterations; ++iteration)
							{
								var calcScanner = ConvertPointAndGetGradient(inversePoint, true, ref gradient, _z0IsZoom);
								// Gradient is the output change per epsilon input step, so epsilon
								// / gradient yields a Newton step; an error of 10 with gradient 2
								// and epsilon 0.001 moves the input 0.005.
								delta.X = (scanner.X - calcScanner.X) * (_epsilon / gradient.X);
								delta.Y = (scanner.Y - calcScanner.Y) * (_epsilon / gradient.Y);
								// Z and M are not searched when this table has fewer than two
								// spans on that axis.
								delta.Z = _dimensionsLessOne.Z < 2 ? 0 : (scanner.Z - calcScanner.Z) * (_epsilon / gradient.Z);
								delta.M = _dimensionsLessOne.M < 2 ? 0 : (scanner.M - calcScanner.M) * (_epsilon / gradient.M);
								// A zero gradient makes the step NaN or infinite; that axis's step
								// is then dropped.
								if (double.IsNaN(delta.X) || double.IsInfinity(delta.X))
									delta.X = 0;
								if (double.IsNaN(delta.Y) || double.IsInfinity(delta.Y))
									delta.Y = 0;
								if (double.IsNaN(delta.Z) || double.IsInfinity(delta.Z))
									delta.Z = 0;
								if (double.IsNaN(delta.M) || double.IsInfinity(delta.M))
									delta.M = 0;
								// Stops once the summed absolute step is within tolerance, or
								// after maxIterations steps.
								double err = Math.Abs(delta.X) + Math.Abs(delta.Y) + Math.Abs(delta.Z) + Math.Abs(delta.M);
								inversePoint += delta;
								if (err <= tolerance)
									break;
							}
							// Stored scaled by 1048576, rounded and clamped to
							// -1048575.._SignedBitsMask.
							inverse._correctionTable[idx++] = new Point4DInt(Math.Max(-1048575, Math.Min((int)Math.Round(inversePoint.X * 1048576.0), _SignedBitsMask)), Math.Max(-1048575, Math.Min((int)Math.Round(inversePoint.Y * 1048576.0), _SignedBitsMask)), Math.Max(-1048575, Math.Min((int)Math.Round(inversePoint.Z * 1048576.0), _SignedBitsMask)), Math.Max(-1048575, Math.Min((int)Math.Round(inversePoint.M * 1048576.0), _SignedBitsMask)));
						}
					}
				});
			});
			// Moves the inverse's M axis into Z with layers, scale and offset to match; when Z was
			// 1, offset idxM * X * Y * Z equals that of Z index idxM, so no data moves.
			if (_z0IsZoom)
			{
				inverse._dimensions.Z = inverse._dimensions.M;
				inverse._dimensionsLessOne.Z = inverse._dimensions.Z - 1;
				inverse._dimensions.M = 1;
				inverse._dimensionsLessOne.M = 0;
				inverse.Config.ZLayers = inverse.Config.MLayers;
				inverse.Config.MLayers = LAYERS.L1;
				inverse.Config.InputScale = SwapZM(inverse.Config.InputScale);
				inverse.Config.InputOffset = SwapZM(inverse.Config.InputOffset);

				Point4D SwapZM(Point4D dh)
				{
					var swap = dh.Z;
					dh.Z = dh.M;
					dh.M = swap;
					return dh;
				}
			}
			return inverse;
		}

		public override List<Stream> TableToStream()
		{
			// Stream 0 gets packed X, Y and Z, stream 1 gets M alone, mirroring the constructor;
			// the writers leave the streams open so they can be returned.
			var streams = new[] { new MemoryStream(), new MemoryStream() };
			using (var writer0 = new BinaryWriter(streams[0], Encoding.UTF8, true))
			{
				using (var writer1 = new BinaryWriter(streams[1], Encoding.UTF8, true))
				{
					if (_isInverse)
					{
						foreach (var c in _correctionTable)
						{
							// Re-adds the bias the constructor subtracted and masks each field
							// before shifting it into place.
							writer0.Write(((ulong)((c.Z + _SignedBitsMask) & _BitsMask) << 42) |
										  ((ulong)((c.Y + _SignedBitsMask) & _BitsMask) << 21) |
										  (uint)((c.X + _SignedBitsMask) & _BitsMask));
							writer1.Write((ulong)(uint)((c.M + _SignedBitsMask) & _BitsMask));
						}
					}
					else
					{
						foreach (var c in _correctionTable)
						{
							writer0.Write(((ulong)((c.Z + _MaxSignedBits) & _BitsMask) << 42) |
										  ((ulong)((c.Y + _MaxSignedBits) & _BitsMask) << 21) |
										  (uint)((c.X + _MaxSignedBits) & _BitsMask));
							writer1.Write((ulong)(uint)((c.M + _MaxSignedBits) & _BitsMask));
						}
					}
				}
			}
			// Rewound so callers read from the start.
			streams[0].Position = 0;
			streams[1].Position = 0;
			return new List<Stream> { streams[0], streams[1] };
		}
	}
}
