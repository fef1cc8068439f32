using System;
using SharpCompress.Compressors.BZip2;
using OBNELIN.SPICE3.Utils;
using System.Linq;

namespace OBNELIN.SPICE3 {
	internal static class CorrectionTableInverter {
		/*
		 * Builds a preliminary higher-resolution correction table ('pretable') and then inverts it,
		 * using a per-grid-point Newton solver. */

		private struct NewtonInverter {
			internal CorrectionTable
				original;
			internal InversionMode
				mode;
			internal Point4D
				domainUnscaled_Normalization,
				domainUnscaled_MinSample, domainUnscaled_MaxSample;

			/// <summary>
			/// Solves f(domainCoord) = rangeCoord for the axes selected by <see cref="mode"/>, starting at <paramref name="domainCoordInitialGuess"/>.
			/// Returns NaN in all components if no solution within the allowed error is found.
			/// </summary>
			internal Point4D InvertAtUnscaled(in Point4D rangeCoord, in Point4D domainCoordInitialGuess) {

				Point4D unscaledPrevious = domainCoordInitialGuess;

				// Each pass clamps the guess into the sampled domain, takes one Newton step, and
				// tests for convergence; after 8 passes without an accepted solution the result is
				// all NaN.
				for (int iteration = 0; iteration < maxIterations; ++iteration) {
					// Need to clamp here to avoid random walk outside of the supported domain.
					unscaledPrevious.X = Math.Max( Math.Min(unscaledPrevious.X, domainUnscaled_MaxSample.X), domainUnscaled_MinSample.X);
					unscaledPrevious.Y = Math.Max( Math.Min(unscaledPrevious.Y, domainUnscaled_MaxSample.Y), domainUnscaled_MinSample.Y);
					unscaledPrevious.Z = Math.Max( Math.Min(unscaledPrevious.Z, domainUnscaled_MaxSample.Z), domainUnscaled_MinSample.Z);
					unscaledPrevious.M = Math.Max( Math.Min(unscaledPrevious.M, domainUnscaled_MaxSample.M), domainUnscaled_MinSample.M);

					// NaN survives the Min/Max clamps, so a NaN guess is detected after clamping
					// and ends the search with the all-NaN result.
					if (double.IsNaN(unscaledPrevious.X + unscaledPrevious.Y + unscaledPrevious.Z + unscaledPrevious.M)) {
						break;
					}

					// Compute unscaled sample with partial derivatives.
					var unscaledSampleAtPrevious = original.SampleUnscaledWithGradient(in unscaledPrevious, out Matrix4x4 secant);

					// Only the axes the mode maps are inverted; unused range components of the
					// sample are zeroed so they add nothing to the residual below.
					Matrix4x4 inv;
					switch (mode) {
					case InversionMode.InverseTakesXYtoXY: {
							inv = secant.Invert2x2();
							unscaledSampleAtPrevious.Z = 0.0;
							unscaledSampleAtPrevious.M = 0.0;
						}
						break;
					case InversionMode.InverseTakesXYZtoXYZ: {
							inv = secant.Invert3x3();
							unscaledSampleAtPrevious.M = 0.0;
						}
						break;
					case InversionMode.InverseTakesXYZtoXYM: {
							// The Jacobian rows for X, Y and M are packed into a 3x3 block,
							// inverted, and the third column is moved back into the M slot so the
							// step lands on the M axis.
							inv = new Matrix4x4 {
								X = new Point4D(secant.X.X, secant.X.Y, secant.X.Z, 0),
								Y = new Point4D(secant.Y.X, secant.Y.Y, secant.Y.Z, 0),
								Z = new Point4D(secant.M.X, secant.M.Y, secant.M.Z, 0)
							}.Invert3x3();
							inv = new Matrix4x4 {
								X = new Point4D(inv.X.X, inv.X.Y, 0, inv.X.Z),
								Y = new Point4D(inv.Y.X, inv.Y.Y, 0, inv.Y.Z),
								Z = new Point4D(inv.Z.X, inv.Z.Y, 0, inv.Z.Z)
							};
							unscaledSampleAtPrevious.M = 0.0;
						}
						break;
					case InversionMode.InverseTakesXYMtoXYM: {
							// Same packing as above but using the M column of each row; the third
							// inverted row is written to M so the step row order matches X, Y, M.
							inv = new Matrix4x4 {
								X = new Point4D(secant.X.X, secant.X.Y, secant.X.M, 0),
								Y = new Point4D(secant.Y.X, secant.Y.Y, secant.Y.M, 0),
								Z = new Point4D(secant.M.X, secant.M.Y, secant.M.M, 0)
							}.Invert3x3();
							inv = new Matrix4x4 {
								X = new Point4D(inv.X.X, inv.X.Y, 0, inv.X.Z),
								Y = new Point4D(inv.Y.X, inv.Y.Y, 0, inv.Y.Z),
								M = new Point4D(inv.Z.X, inv.Z.Y, 0, inv.Z.Z)
							};
							unscaledSampleAtPrevious.Z = 0.0;
						}
						break;
					case InversionMode.InverseTakesXYMtoXYZ: {
							// Here the third inverted row goes to Z, so a residual in range X, Y,
							// Z maps onto domain X, Y, M.
							inv = new Matrix4x4 {
								X = new Point4D(secant.X.X, secant.X.Y, secant.X.M, 0),
								Y = new Point4D(secant.Y.X, secant.Y.Y, secant.Y.M, 0),
								Z = new Point4D(secant.Z.X, secant.Z.Y, secant.Z.M, 0)
							}.Invert3x3();
							inv = new Matrix4x4 {
								X = new Point4D(inv.X.X, inv.X.Y, inv.X.Z, 0),
								Y = new Point4D(inv.Y.X, inv.Y.Y, inv.Y.Z, 0),
								M = new Point4D(inv.Z.X, inv.Z.Y, inv.Z.Z, 0)
							};
							unscaledSampleAtPrevious.Z = 0.0;
						}
						break;
					case InversionMode.InverseTakesXYZMtoXYZM: {
							inv = secant.Invert4x4();
						}
						break;
					default:
						throw new InvalidProgramException();
					}

					// The step is the residual multiplied by the inverse Jacobian, built row by
					// row; rows left unset stay zero and contribute nothing.
					Point4D residual = unscaledSampleAtPrevious - rangeCoord;
					Point4D step = residual.X * inv.X + residual.Y * inv.Y + residual.Z * inv.Z + residual.M * inv.M;
					unscaledPrevious -= step;

					// Step should be relative to domain normalization
					Point4D secantCutSample = step * domainUnscaled_Normalization;

					// Early break if sample is close enough.
					if (secantCutSample.X * secantCutSample.X + secantCutSample.Y * secantCutSample.Y + secantCutSample.Z * secantCutSample.Z + secantCutSample.M * secantCutSample.M <= changeTolerance * changeTolerance) {
						// A small step alone is not accepted; the forward sample at the new point
						// must also lie within 0.5 unscaled units of the target, otherwise
						// iteration continues.
						Point4D ret = original.SampleUnscaled(in unscaledPrevious);

						switch (mode) {
						case InversionMode.InverseTakesXYtoXY:
							ret.Z = 0.0;
							ret.M = 0.0;
							break;
						case InversionMode.InverseTakesXYZtoXYZ:
							ret.M = 0.0;
							break;
						case InversionMode.InverseTakesXYZtoXYM:
							ret.M = 0.0;
							break;
						case InversionMode.InverseTakesXYMtoXYZ:
							ret.Z = 0.0;
							break;
						case InversionMode.InverseTakesXYMtoXYM:
							ret.Z = 0.0;
							break;
						case InversionMode.InverseTakesXYZMtoXYZM:
							break;
						default:
							throw new InvalidProgramException();
						}

						Point4D shifted = ret - rangeCoord;
						if (shifted.X * shifted.X + shifted.Y * shifted.Y + shifted.Z * shifted.Z + shifted.M * shifted.M <= unscaledMaxAllowedError * unscaledMaxAllowedError) { return unscaledPrevious; }
					}
				}

				return new Point4D(double.NaN, double.NaN, double.NaN, double.NaN);
			}
		}

		/// <summary>
		/// Binary min-heap of work items.
		/// </summary>
		private struct PriorityQueue {
			public ulong[] Heap;
			public int Count;

			public PriorityQueue(int capacity) {
				Heap = new ulong[capacity];
				Count = 0;
			}

			public void Enqueue(ulong entry) {
				// Doubling needs a nonzero capacity; with capacity 0 the resize keeps length 0 and
				// the following write throws.
				if (Count >= Heap.Length) {
					Array.Resize(ref Heap, Count * 2);
				}
				int pos = Count++;
				int parent = (pos - 1) / 2;
				while (pos > 0 && Heap[parent] > entry) {
					Heap[pos] = Heap[parent];
					pos = parent;
					parent = (parent - 1) / 2;
				}
				Heap[pos] = entry;
			}

			/// <summary>
			/// Precondition: Count &gt; 0. The last element is sifted down from the root to restore
			/// the min-heap order.
			/// </summary>
			public ulong Dequeue() {
				ulong top = Heap[0];
				int count = --Count;
				if (count > 0) {
					ulong last = Heap[count];
					int pos = 0;
					int child = 1;
					do {
						if (child + 1 < count && Heap[child + 1] < Heap[child]) {
							++child;
						}
						if (last <= Heap[child]) {
							break;
						}
						Heap[pos] = Heap[child];
						pos = child;
						child = child * 2 + 1;
					} while (child < count);
					Heap[pos] = last;
				}
				return top;
			}
		}

		private const double changeTolerance = 1e-3;
		private const double unscaledMaxAllowedError = 0.5;
		private const int maxIterations = 8;

		/// Maximum allowed exploration distance.
		private const double domainMarginExploration = 0.002;

		/// <summary>
		/// Builds the inverse table over the forward table's output range: 257 grid points on each
		/// inverted axis (65 when all four are inverted), each holding the input that the Newton
		/// solver finds for it. A point the solver cannot reach takes the value of the last point
		/// that was solved.
		/// </summary>
		internal static unsafe CorrectionTable Invert(CorrectionTable original) {
			var dims = original.Dimensions;
			var mode = dims.Z > 1
				? (dims.M > 1 ? InversionMode.InverseTakesXYZMtoXYZM : InversionMode.InverseTakesXYZtoXYZ)
				: (dims.M > 1 ? InversionMode.InverseTakesXYMtoXYM : InversionMode.InverseTakesXYtoXY);
			int points = mode == InversionMode.InverseTakesXYZMtoXYZM ? 65 : 257;
			var inverseDims = new Point4DInt(points, points, dims.Z > 1 ? points : 1, dims.M > 1 ? points : 1);
			var (outMin, outMax) = original.FindMinMax();
			// The inverse's output is the forward input range widened by the margin the inverse file
			// format stores.
			var margin = CorrectionFile.inverseMarginFactor * (original.InMax - original.InMin);
			var inverse = new CorrectionTable(!original.IsInverse, inverseDims, outMin, outMax, original.InMin - margin, original.InMax + margin);
			var cells = 1.0 * (dims - 1);
			var inverseCells = 1.0 * (inverseDims - 1);
			var inverter = new NewtonInverter {
				original = original,
				mode = mode,
				domainUnscaled_Normalization = CorrectionTable.NonFiniteToZero(1.0 / cells),
				domainUnscaled_MinSample = Point4D.Zero,
				domainUnscaled_MaxSample = cells,
			};
			var lastSolved = new Point4D(double.NaN, double.NaN, double.NaN, double.NaN);
			var grid = new Point4DInt();
			for (grid.M = 0; grid.M < inverseDims.M; ++grid.M)
			for (grid.Z = 0; grid.Z < inverseDims.Z; ++grid.Z)
			for (grid.Y = 0; grid.Y < inverseDims.Y; ++grid.Y)
			for (grid.X = 0; grid.X < inverseDims.X; ++grid.X) {
				var fraction = CorrectionTable.NonFiniteToZero(1.0 * grid / inverseCells);
				// The grid point in output units of the forward table, then in its raw integers.
				var value = outMin + fraction * (outMax - outMin);
				var target = CorrectionTable.NonFiniteToZero((value - original.OutIntOffset) / original.OutIntScale);
				if (dims.Z <= 1) target.Z = 0.0;
				if (dims.M <= 1) target.M = 0.0;
				var guess = fraction * cells;
				var solved = inverter.InvertAtUnscaled(in target, in guess);
				if (double.IsNaN(solved.X) && !double.IsNaN(lastSolved.X))
					solved = inverter.InvertAtUnscaled(in target, in lastSolved);
				if (double.IsNaN(solved.X))
					solved = double.IsNaN(lastSolved.X) ? guess : lastSolved;
				lastSolved = solved;
				// Grid index of the forward table back to its input units, then to the inverse's raw
				// integers.
				var input = original.InMin + CorrectionTable.NonFiniteToZero(solved / original.InIntScale);
				var raw = CorrectionTable.NonFiniteToZero((input - inverse.OutIntOffset) / inverse.OutIntScale);
				inverse.Entries[inverse.CalcEntryIndex(grid)] = new Point4DInt(Integerize(raw.X), Integerize(raw.Y), Integerize(raw.Z), Integerize(raw.M));
			}
			return inverse;
		}

		private const int floodFillDistance = 2;

		private const double domainMarginForStepThrough = 64.0;
		private const double domainMarginValueRange = 15.5;
		private const double hopelessToClamp = 4294967295.0;

		private static ulong WorkItem_New(int distance, int floodFillChebyshevDistance, int idx) {
			// Packed layout, high to low: flood-fill distance above bit 60, distance in bits 29 to
			// 59, index in the low 29 bits. Because the distances sit in the high bits, the
			// min-heap pops the smallest flood-fill distance first, then the smallest distance.
			// Index must stay below 2^29, which is 536870912.
			return ((ulong)floodFillChebyshevDistance << (29 + 31)) | ((ulong)distance << 29) | (uint)idx;
		}
		private static int WorkItem_GetIdx(ulong workItem) {
			// Masks off everything but the low 29 bits that hold the index.
			return ((int)workItem) & ((1 << 29) - 1);
		}

		/// Rounds to the nearest integer, saturating at the int range.
		private static int Integerize(double value) {
			// Rounds half away from zero: 2.5 gives 3 and -2.5 gives -3. Values outside the int
			// range saturate before the cast.
			return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value + (value < 0 ? -0.5 : 0.5)));
		}

		// Range extension factors for the pretable
		private const int blockSizeX = 4, blockSizeY = 4, blockSizeZ = 4, blockSizeM = 4;

		/// <param name="margin">Margin to fill with <paramref name="boundary"/>.</param>
		/// <param name="size">Full range of valid entries, including the margin.</param>
		/// <param name="inner">Center value to fill everything else with (that is, excluding the margin).</param>
		/// <param name="boundary">Value to fill the boundary with.</param>
		/// <param name="ptr">Table pointer.</param>
		private unsafe static void FillWithBoundary4D<T>(T* ptr, Point4DInt size, Point4DInt margin, T inner, T boundary) where T : unmanaged {
			// Writes the table linearly with X fastest and M slowest; every margin band is filled
			// with boundary so the total written is exactly the product of the sizes. Each margin
			// must be at most half its size.
			int outPtr = 0;
			new Span<T>(ptr + outPtr, margin.M * size.X * size.Y * size.Z).Fill(boundary);
			outPtr += margin.M * size.X * size.Y * size.Z;
			for (int m = margin.M; m < size.M - margin.M; ++m) {
				new Span<T>(ptr + outPtr, margin.Z * size.X * size.Y).Fill(boundary);
				outPtr += margin.Z * size.X * size.Y;
				for (int z = margin.Z; z < size.Z - margin.Z; ++z) {
					new Span<T>(ptr + outPtr, margin.Y * size.X).Fill(boundary);
					outPtr += margin.Y * size.X;
					for (int y = margin.Y; y < size.Y - margin.Y; ++y) {
						new Span<T>(ptr + outPtr, margin.X).Fill(boundary);
						outPtr += margin.X;
						new Span<T>(ptr + outPtr, size.X - 2 * margin.X).Fill(inner);
						outPtr += size.X - 2 * margin.X;
						new Span<T>(ptr + outPtr, margin.X).Fill(boundary);
						outPtr += margin.X;
					}
					new Span<T>(ptr + outPtr, margin.Y * size.X).Fill(boundary);
					outPtr += margin.Y * size.X;
				}
				new Span<T>(ptr + outPtr, margin.Z * size.X * size.Y).Fill(boundary);
				outPtr += margin.Z * size.X * size.Y;
			}
			new Span<T>(ptr + outPtr, margin.M * size.X * size.Y * size.Z).Fill(boundary);
			outPtr += margin.M * size.X * size.Y * size.Z;
		}

		/// <summary>
		/// Selects which range axes are inverted into which domain axes.
		/// </summary>
		private enum InversionMode {
			/// given rangeCoord=(xt,yt,,) -> domainCoord=(xt,yt,,)
			InverseTakesXYtoXY,
			/// given rangeCoord=(xt,yt,zt,) -> domainCoord=(xt,yt,zt,)
			InverseTakesXYZtoXYZ,
			/// given rangeCoord=(xt,yt,zt,) -> domainCoord=(xt,yt,,mt)
			InverseTakesXYZtoXYM,
			/// given rangeCoord=(xt,yt,,mt) -> domainCoord=(xt,yt,,mt)
			InverseTakesXYMtoXYM,
			/// given rangeCoord=(xt,yt,,mt) -> domainCoord=(xt,yt,zt,)
			InverseTakesXYMtoXYZ,
			/// given rangeCoord=(xt,yt,zt,mt) -> domainCoord=(xt,yt,zt,mt)
			InverseTakesXYZMtoXYZM,
		}
	}
}
