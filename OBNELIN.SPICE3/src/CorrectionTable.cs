/*
 * A four-dimensional lookup table that stores integer four-component values in unmanaged memory
 * and returns a multilinearly interpolated value for any real coordinate. The constructor fixes
 * two affine maps: domain coordinates to grid index space, and the full int range to the output
 * range. Callers fill entries through the indexer after construction, then sample. Sampling scales
 * the coordinate into index space, finds the enclosing cell, interpolates, and can also return
 * per-axis derivatives, before scaling the result back to output units. The table owns its buffer
 * until Dispose is called.
 */
namespace OBNELIN.SPICE3 {

using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Point4D = OBNELIN.SPICE3.Utils.Point4D;
using Point4DInt = OBNELIN.SPICE3.Utils.Point4DInt;

/// <summary>
/// Holds a raw pointer from AllocHGlobal and has no finalizer, so each instance and each clone must
/// be disposed to release its buffer.
/// </summary>
internal unsafe class CorrectionTable : IDisposable, ICloneable {
	/// <summary>
	/// Product of the four dimensions; entries are laid out with X varying fastest, then Y, Z and
	/// M.
	/// </summary>
	public readonly int EntryCount;
	public readonly Point4DInt* Entries;

	public readonly bool IsInverse;
	public readonly Point4DInt Dimensions;
	public readonly Point4D InMin, InMax, OutMin, OutMax;
	/// <summary>
	/// Grid index = coord*InIntScale + InIntOffset, mapping InMin to 0 and InMax to dimension-1;
	/// output = stored*OutIntScale + OutIntOffset, mapping int.MinValue to OutMin and int.MaxValue
	/// to OutMax.
	/// </summary>
	public readonly Point4D InIntScale, InIntOffset, OutIntScale, OutIntOffset;

	internal static Point4D NonFiniteToZero(Point4D value) {
		for(int i = 0; i < 4; i++) {
			// x - x is 0 for any finite x but NaN for infinity or NaN, so this zeroes scales from
			// a zero-width range (for example InMax == InMin) instead of spreading infinities.
			if(double.IsNaN(value[i] - value[i])) { // NaN only for non-finite values.
				value[i] = 0;
			}
		}
		return value;
	}

	/// <summary>Allocates entries, and sets up internal scaling. Entries are uninitialized.</summary>
	public CorrectionTable(bool isInverse, Point4DInt dimensions, Point4D inMin, Point4D inMax, Point4D outMin, Point4D outMax) {
		EntryCount = dimensions.X*dimensions.Y*dimensions.Z*dimensions.M;
		Entries = (Point4DInt*) Marshal.AllocHGlobal(EntryCount*sizeof(Point4DInt));

		IsInverse = isInverse;
		Dimensions = dimensions;
		// Example: Dimensions.X = 5, InMin.X = 1, InMax.X = 3 gives InIntScale.X = 4/2 = 2 and
		// InIntOffset.X = -2, so coordinate 3 maps to index 6 - 2 = 4, the last entry.
		var scaleM1 = 1.0*(dimensions - 1);
		InMin = inMin;
		InMax = inMax;
		OutMin = outMin;
		OutMax = outMax;
		InIntScale = NonFiniteToZero(scaleM1/(InMax - InMin));
		InIntOffset = 0.0 - NonFiniteToZero(InMin*InIntScale);
		// Dividing by 2^32 - 1 spreads the output range over every int value; int.MaxValue then
		// yields OutMin + (OutMax - OutMin) = OutMax.
		OutIntScale = NonFiniteToZero((OutMax - OutMin)/((double) int.MaxValue - int.MinValue));
		OutIntOffset = OutMin - NonFiniteToZero((double) int.MinValue*OutIntScale);
	}

	/// <summary>Deep copy.</summary>
	public CorrectionTable Clone() {
		var clone = new CorrectionTable(IsInverse, Dimensions, InMin, InMax, OutMin, OutMax);
		// The new table has identical dimensions, so both spans have the same length and the copy
		// fills every entry.
		new Span<Point4DInt>(Entries, EntryCount).CopyTo(new Span<Point4DInt>(clone.Entries, clone.EntryCount));
		return clone;
	}
	object ICloneable.Clone() => Clone();

	/// <summary>
	/// Entries keeps its old address after freeing, so the table must not be read or written once
	/// disposed.
	/// </summary>
	public void Dispose() => Marshal.FreeHGlobal((IntPtr) Entries);

	public int CalcEntryIndex(Point4DInt coordinate) {
		var dimensions = Dimensions;
		// No bounds check. Example: dimensions (4,3,2,2), coordinate (1,2,1,0) gives
		// ((0*2+1)*3+2)*4+1 = 21.
		return ((coordinate.M*dimensions.Z + coordinate.Z)*dimensions.Y + coordinate.Y)*dimensions.X + coordinate.X;
	}
	public Point4DInt this[Point4DInt coordinate] {
		get => Entries[CalcEntryIndex(coordinate)];
		set => Entries[CalcEntryIndex(coordinate)] = value;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static (Point4DInt min, Point4DInt max) FindMinMaxUnscaled(ReadOnlySpan<Point4DInt> span) {
		// Start at the opposite extremes so any value replaces them; an empty span returns these
		// extremes, which cannot affect a later merge.
		var min = new Point4DInt(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue);
		var max = new Point4DInt(int.MinValue, int.MinValue, int.MinValue, int.MinValue);
		foreach(var value in span) {
			min.X = Math.Min(min.X, value.X);
			max.X = Math.Max(max.X, value.X);
			min.Y = Math.Min(min.Y, value.Y);
			max.Y = Math.Max(max.Y, value.Y);
			min.Z = Math.Min(min.Z, value.Z);
			max.Z = Math.Max(max.Z, value.Z);
			min.M = Math.Min(min.M, value.M);
			max.M = Math.Max(max.M, value.M);
		}
		return (min, max);
	}
	public (Point4DInt min, Point4DInt max) FindMinMaxUnscaled() {
		// One block per processor; each parallel task writes only its own slot in mins and maxs,
		// so no locking is needed.
		var blockCount = Environment.ProcessorCount;
		// Ceiling division so the blocks cover every entry. When EntryCount is smaller than the
		// processor count, trailing blocks are empty.
		var blockSize = (EntryCount + blockCount - 1)/blockCount;
		var mins = stackalloc Point4DInt[blockCount];
		var maxs = stackalloc Point4DInt[blockCount];
		Parallel.For(0, blockCount, i => {
			var blockBegin = this.Entries + blockSize*i;
			// Clamps the last blocks. Example: EntryCount 10 over 4 blocks gives blockSize 3, so
			// block 3 starts at 9 with length 1; with EntryCount 2, block 3 gets max(0, min(1,
			// -1)) = 0.
			var blockLength = Math.Max(0, Math.Min(blockSize, EntryCount - blockSize*i));
			(var localMin, var localMax) = FindMinMaxUnscaled(new Span<Point4DInt>(blockBegin, blockLength));
			mins[i] = localMin;
			maxs[i] = localMax;
		});
		// The overall minimum is the minimum of the block minimums, and likewise for maximums.
		var min = FindMinMaxUnscaled(new ReadOnlySpan<Point4DInt>(mins, blockCount)).min;
		var max = FindMinMaxUnscaled(new ReadOnlySpan<Point4DInt>(maxs, blockCount)).max;
		return (min, max);
	}
	public (Point4D min, Point4D max) FindMinMax() {
		var (min, max) = FindMinMaxUnscaled();
		// Applies the output affine map to the raw integer extremes.
		return (1.0*min*OutIntScale + OutIntOffset, 1.0*max*OutIntScale + OutIntOffset);
	}

	/// <summary>
	/// Clamping the cell origin to dimension-2 keeps the +1 neighbours inside the grid, while
	/// interpCoord keeps the unclamped offset. Coordinates past either edge are therefore
	/// extrapolated linearly. Example: X size 5, coord 5.5 gives cell 3 and weight 2.5. The int
	/// cast truncates toward zero, so -0.5 gives cell 0 and weight -0.5. X and Y are always
	/// interpolated and read their +1 neighbour. A null jacobian reference skips the derivative
	/// work.
	/// </summary>
	unsafe Point4D SampleUnscaledMaybeWithGradient(in Point4D domainCoord, ref Matrix4x4 jacobian) {
		var floorClamped = new Point4DInt(
			Math.Max(0, Math.Min((int) domainCoord.X, Dimensions.X - 2)),
			Math.Max(0, Math.Min((int) domainCoord.Y, Dimensions.Y - 2)),
			Math.Max(0, Math.Min((int) domainCoord.Z, Dimensions.Z - 2)),
			Math.Max(0, Math.Min((int) domainCoord.M, Dimensions.M - 2))
		);
		var interpCoord = domainCoord - new Point4D(floorClamped.X, floorClamped.Y, floorClamped.Z, floorClamped.M);
		var baseIndex = CalcEntryIndex(floorClamped);
		var basePointer = Entries + baseIndex;
		var xStride = Dimensions.X;
		var xyStride = xStride*Dimensions.Y;
		var xyzStride = xyStride*Dimensions.Z;
		// Four specialised paths skip the Z and M axes when they have a single slice, since there
		// is no neighbour to blend toward.
		if(Dimensions.M != 1) {
			if(Dimensions.Z != 1) {
				// Names encode the corner: vx then the Y and Z offsets, with a trailing x for the
				// M+1 slice; blending proceeds X, then Y, then Z, then M.
				var vx00 = (1 - interpCoord.X)*basePointer[0] + interpCoord.X*basePointer[1];
				var vx10 = (1 - interpCoord.X)*basePointer[xStride] + interpCoord.X*basePointer[1 + xStride];
				var vx01 = (1 - interpCoord.X)*basePointer[xyStride] + interpCoord.X*basePointer[1 + xyStride];
				var vx11 = (1 - interpCoord.X)*basePointer[xStride + xyStride] + interpCoord.X*basePointer[1 + xStride + xyStride];
				var vx00x = (1 - interpCoord.X)*basePointer[xyzStride] + interpCoord.X*basePointer[1 + xyzStride];
				var vx10x = (1 - interpCoord.X)*basePointer[xStride + xyzStride] + interpCoord.X*basePointer[1 + xStride + xyzStride];
				var vx01x = (1 - interpCoord.X)*basePointer[xyStride + xyzStride] + interpCoord.X*basePointer[1 + xyStride + xyzStride];
				var vx11x = (1 - interpCoord.X)*basePointer[xStride + xyStride + xyzStride] + interpCoord.X*basePointer[1 + xStride + xyStride + xyzStride];
				var vxy0 = (1 - interpCoord.Y)*vx00 + interpCoord.Y*vx10;
				var vxy1 = (1 - interpCoord.Y)*vx01 + interpCoord.Y*vx11;
				var vxy0x = (1 - interpCoord.Y)*vx00x + interpCoord.Y*vx10x;
				var vxy1x = (1 - interpCoord.Y)*vx01x + interpCoord.Y*vx11x;
				var vxyz0 = (1 - interpCoord.Z)*vxy0 + interpCoord.Z*vxy1;
				var vxyz1 = (1 - interpCoord.Z)*vxy0x + interpCoord.Z*vxy1x;
				var vxyzm = (1 - interpCoord.M)*vxyz0 + interpCoord.M*vxyz1;
				// Each jacobian row is the rate of change of the output along one grid axis, in
				// index units: differences taken across that axis at the cell corners, then
				// blended by the remaining weights.
				if(!Unsafe.IsNullRef(ref jacobian)) {
					var w00 = basePointer[1] - basePointer[0];
					var w10 = basePointer[1 + xStride] - basePointer[xStride];
					var w01 = basePointer[1 + xyStride] - basePointer[xyStride];
					var w11 = basePointer[1 + xStride + xyStride] - basePointer[xStride + xyStride];
					var w00x = basePointer[1 + xyzStride] - basePointer[xyzStride];
					var w10x = basePointer[1 + xStride + xyzStride] - basePointer[xStride + xyzStride];
					var w01x = basePointer[1 + xyStride + xyzStride] - basePointer[xyStride + xyzStride];
					var w11x = basePointer[1 + xStride + xyStride + xyzStride] - basePointer[xStride + xyStride + xyzStride];
					var dy0 = vx10 - vx00;
					var dy1 = vx11 - vx01;
					var dy0x = vx10x - vx00x;
					var dy1x = vx11x - vx01x;
					var wy0 = (1 - interpCoord.Y)*w00 + interpCoord.Y*w10;
					var wy1 = (1 - interpCoord.Y)*w01 + interpCoord.Y*w11;
					var wy0x = (1 - interpCoord.Y)*w00x + interpCoord.Y*w10x;
					var wy1x = (1 - interpCoord.Y)*w01x + interpCoord.Y*w11x;
					var dz = vxy1 - vxy0;
					var dzx = vxy1x - vxy0x;
					var dyz = (1 - interpCoord.Z)*dy0 + interpCoord.Z*dy1;
					var dyzx = (1 - interpCoord.Z)*dy0x + interpCoord.Z*dy1x;
					var wyz = (1 - interpCoord.Z)*wy0 + interpCoord.Z*wy1;
					var wyzx = (1 - interpCoord.Z)*wy0x + interpCoord.Z*wy1x;
					jacobian.X = (1 - interpCoord.M)*wyz + interpCoord.M*wyzx;
					jacobian.Y = (1 - interpCoord.M)*dyz + interpCoord.M*dyzx;
					jacobian.Z = (1 - interpCoord.M)*dz + interpCoord.M*dzx;
					// Within a cell the result is linear in M, so its M derivative is just the
					// difference between the two Z-blended slices.
					jacobian.M = vxyz1 - vxyz0;
				}
				return vxyzm;
			} else {
				var vx00 = (1 - interpCoord.X)*basePointer[0] + interpCoord.X*basePointer[1];
				var vx10 = (1 - interpCoord.X)*basePointer[xStride] + interpCoord.X*basePointer[1 + xStride];
				var vx00x = (1 - interpCoord.X)*basePointer[xyzStride] + interpCoord.X*basePointer[1 + xyzStride];
				var vx10x = (1 - interpCoord.X)*basePointer[xStride + xyzStride] + interpCoord.X*basePointer[1 + xStride + xyzStride];
				var vxy0 = (1 - interpCoord.Y)*vx00 + interpCoord.Y*vx10;
				var vxy0x = (1 - interpCoord.Y)*vx00x + interpCoord.Y*vx10x;
				var vxym = (1 - interpCoord.M)*vxy0 + interpCoord.M*vxy0x;
				if(!Unsafe.IsNullRef(ref jacobian)) {
					var w00 = basePointer[1] - basePointer[0];
					var w10 = basePointer[1 + xStride] - basePointer[xStride];
					var w00x = basePointer[1 + xyzStride] - basePointer[xyzStride];
					var w10x = basePointer[1 + xStride + xyzStride] - basePointer[xStride + xyzStride];
					var dy0 = vx10 - vx00;
					var dy0x = vx10x - vx00x;
					var wy0 = (1 - interpCoord.Y)*w00 + interpCoord.Y*w10;
					var wy0x = (1 - interpCoord.Y)*w00x + interpCoord.Y*w10x;
					jacobian.X = (1 - interpCoord.M)*wy0 + interpCoord.M*wy0x;
					jacobian.Y = (1 - interpCoord.M)*dy0 + interpCoord.M*dy0x;
					// A single Z slice means the output does not vary along Z.
					jacobian.Z = default;
					jacobian.M = vxy0x - vxy0;
				}
				return vxym;
			}
		}
		if(Dimensions.Z != 1) {
			var vx00 = (1 - interpCoord.X)*basePointer[0] + interpCoord.X*basePointer[1];
			var vx10 = (1 - interpCoord.X)*basePointer[xStride] + interpCoord.X*basePointer[1 + xStride];
			var vx01 = (1 - interpCoord.X)*basePointer[xyStride] + interpCoord.X*basePointer[1 + xyStride];
			var vx11 = (1 - interpCoord.X)*basePointer[xStride + xyStride] + interpCoord.X*basePointer[1 + xStride + xyStride];
			var vxy0 = (1 - interpCoord.Y)*vx00 + interpCoord.Y*vx10;
			var vxy1 = (1 - interpCoord.Y)*vx01 + interpCoord.Y*vx11;
			var vxyz = (1 - interpCoord.Z)*vxy0 + interpCoord.Z*vxy1;
			if(!Unsafe.IsNullRef(ref jacobian)) {
				var w00 = basePointer[1] - basePointer[0];
				var w10 = basePointer[1 + xStride] - basePointer[xStride];
				var w01 = basePointer[1 + xyStride] - basePointer[xyStride];
				var w11 = basePointer[1 + xStride + xyStride] - basePointer[xStride + xyStride];
				var dy0 = vx10 - vx00;
				var dy1 = vx11 - vx01;
				var wy0 = (1 - interpCoord.Y)*w00 + interpCoord.Y*w10;
				var wy1 = (1 - interpCoord.Y)*w01 + interpCoord.Y*w11;
				jacobian.X = (1 - interpCoord.Z)*wy0 + interpCoord.Z*wy1;
				jacobian.Y = (1 - interpCoord.Z)*dy0 + interpCoord.Z*dy1;
				jacobian.Z = vxy1 - vxy0;
				// A single M slice means the output does not vary along M.
				jacobian.M = default;
			}
			return vxyz;
		} else {
			var vx00 = (1 - interpCoord.X)*basePointer[0] + interpCoord.X*basePointer[1];
			var vx10 = (1 - interpCoord.X)*basePointer[xStride] + interpCoord.X*basePointer[1 + xStride];
			var vxy0 = (1 - interpCoord.Y)*vx00 + interpCoord.Y*vx10;
			if(!Unsafe.IsNullRef(ref jacobian)) {
				var w00 = basePointer[1] - basePointer[0];
				var w10 = basePointer[1 + xStride] - basePointer[xStride];
				jacobian.X = (1 - interpCoord.Y)*w00 + interpCoord.Y*w10;
				jacobian.Y = vx10 - vx00;
				jacobian.Z = default;
				jacobian.M = default;
			}
			return vxy0;
		}
	}

	/// <summary>Deep sample without domain key scaling or output value scaling, with gradient. The primary deep query function.</summary>
	public Point4D SampleUnscaledWithGradient(in Point4D domainCoord, out Matrix4x4 jacobian) {
		// The callee writes all four rows whenever the reference is not null, so zero-initialising
		// here would be wasted.
		Unsafe.SkipInit(out jacobian);
		return SampleUnscaledMaybeWithGradient(domainCoord, ref jacobian);
	}

	/// <summary>Deep sample without domain key scaling or output value scaling.</summary>
	public Point4D SampleUnscaled(in Point4D domainCoord) {
		// A null reference tells the shared routine to compute only the value.
		return SampleUnscaledMaybeWithGradient(domainCoord, ref Unsafe.NullRef<Matrix4x4>());
	}

	/// <summary>Deep sample.</summary>
	public Point4D SampleWithGradient(in Point4D domainCoord, out Matrix4x4 jacobian) {
		Unsafe.SkipInit(out jacobian);
		// Moves the domain coordinate into grid index space before the lookup.
		var coordUnscaled = domainCoord*InIntScale + InIntOffset;
		var result = SampleUnscaledMaybeWithGradient(coordUnscaled, ref jacobian);
		// Chain rule: the derivative per domain unit is the index-space derivative times that
		// axis's input scale, times the output scale per component.
		jacobian.X *= InIntScale.X*OutIntScale;
		jacobian.Y *= InIntScale.Y*OutIntScale;
		jacobian.Z *= InIntScale.Z*OutIntScale;
		jacobian.M *= InIntScale.M*OutIntScale;
		// Maps the interpolated raw integers back into the OutMin to OutMax range.
		return result*OutIntScale + OutIntOffset;
	}

	/// <summary>Deep sample.</summary>
	public Point4D Sample(in Point4D domainCoord) {
		// Same path as SampleWithGradient without the derivative work.
		var coordUnscaled = domainCoord*InIntScale + InIntOffset;
		return SampleUnscaledMaybeWithGradient(coordUnscaled, ref Unsafe.NullRef<Matrix4x4>())*OutIntScale + OutIntOffset;
	}

}

}
