/*
 * Models an abstract laser-marking job element whose content is a bitmap, and estimates how long
 * scanning it takes and where it lies. The bitmap lives in a cached holder until a bitmap manager
 * is assigned. The manager then takes over that bitmap, and the element reaches it by ResourceID.
 * Physical size follows from pixel counts and the profile's resolution, or the other way round
 * when KeepSize is set. Execution statistics and bounding boxes walk the scan lines of the bitmap
 * that derived classes produce in GetProcessedBitmap. SplitAtPlane clips the element's Mask
 * polygon against a plane to make two elements that share the same bitmap resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement;

public abstract class BaseMarkableBitmapGraphic : BaseMarkableJobElement,
                                                  IMarkableElementWithInputFile
{
	/// <summary>
	/// Payload for PowerMappingDialogRequested, raised through OnPowerMappingDialogRequested.
	/// Callback receives a request back, so handlers can return an edited mapping in the same
	/// shape.
	/// </summary>
	public struct PowerMappingDialogRequest
	{
		public (int dataPoint, double power)[] SetPoints;
		public double[]                        PowerMapping;
		public Action<PowerMappingDialogRequest>                   Callback;
		public double?                         MinPower;
		public double?                         MaxPower;
	}

	/// <summary>
	/// Micrometres per inch. Dividing a pixel count by Resolution gives inches, and multiplying by
	/// this gives micrometres.
	/// </summary>
	private const double _inchToUm = 25400.0;

	private Func<bool, VectorGraphicPath> _pathFactory;
	private IBitmapManager                _bitmapManager;

	#region Public Events

	public event Action<bool, bool>      BitmapManagerRequested;
	public event Action<PowerMappingDialogRequest> PowerMappingDialogRequested;

	#endregion

	#region Public Properties and Indexers

	/// <summary>
	/// Uses the manager's holder for ResourceID once a manager is set, and falls back to the cached
	/// holder when there is no manager or it returns null.
	/// </summary>
	[JsonIgnore]
	public BitmapHolder BitmapHolder => BitmapManager?.GetBitmapHolder(this.ResourceID) ?? CachedBitmapHolder;

	/// <summary>
	/// Created in the constructor. It holds a path or embedded bitmap only until a manager is
	/// assigned and takes it over.
	/// </summary>
	protected internal BitmapHolder CachedBitmapHolder { get; }

	public int ResourceID { get; set; }

	[JsonIgnore]
	protected internal IBitmapManager BitmapManager
	{
		get => _bitmapManager;
		// A null assignment is ignored, so an existing manager is never cleared. A non-blank
		// cached path is registered with the new manager, embedded or loaded from file, and the
		// returned id becomes ResourceID.
		set
		{
			if (value is null) return;
			_bitmapManager = value;
			if (!string.IsNullOrWhiteSpace(CachedBitmapHolder.Path))
			{
				ResourceID = CachedBitmapHolder.IsEmbedded
					? BitmapManager.EmbedBitmap(CachedBitmapHolder.Bitmap, CachedBitmapHolder.Path)
					: BitmapManager.LoadFromFile(CachedBitmapHolder.Path, true);

				// Clearing the cache stops a later manager assignment from registering the same
				// bitmap a second time.
				CachedBitmapHolder.Path       = null;
				CachedBitmapHolder.Bitmap     = null;
				CachedBitmapHolder.IsEmbedded = false;
			}
		}
	}

	public bool InvertPixel { get; set; }

	/// <summary>
	/// The cast throws if the configuration holds another profile type. InjectDependencies installs
	/// a BitmapMarkerProfile for this reason.
	/// </summary>
	public BitmapMarkerProfile MarkerProfile =>
		(BitmapMarkerProfile)this.MarkableConfiguration.MarkerProfile;

	[JsonIgnore]
	public dvec2 Size
	{
		get
		{
			// With KeepSize the stored physical size wins. Otherwise 600 px wide at a resolution
			// of 300 gives 600 / 300 * 25400 = 50800. A missing bitmap yields 0.
			if (this.MarkerProfile.KeepSize)
			{
				return this.BitmapHolder?.Size ?? dvec2.Zero;
			}
			else
			{
				dvec2 resolution = this.MarkerProfile.Resolution;
				return new(this.BitmapHolder?.Bitmap?.Width  / resolution.x * _inchToUm ?? 0,
					       this.BitmapHolder?.Bitmap?.Height / resolution.y * _inchToUm ?? 0);
			}
		}
	}

	/// <summary>
	/// Inverse of Size: with KeepSize a stored width of 50800 at resolution 300 rounds to 600 px.
	/// Otherwise the holder's own pixel size is used.
	/// </summary>
	[JsonIgnore]
	public ivec2 PixelSize =>
		this.MarkerProfile.KeepSize
			? new((int)Math.Round(this.BitmapHolder?.Size.x * this.MarkerProfile.Resolution.x / _inchToUm ?? 0, 0),
			      (int)Math.Round(this.BitmapHolder?.Size.y * this.MarkerProfile.Resolution.y / _inchToUm ?? 0, 0))
			: this.BitmapHolder?.PixelSize ?? ivec2.Zero;

	/// <summary>
	/// Speeds whose magnitude is below this count as zero, so GetExecutionStats returns empty stats
	/// instead of dividing by them.
	/// </summary>
	[JsonIgnore]
	private readonly double _delta            = 0.0000005;

	/// <summary>
	/// Clip polygon in untransformed, centred coordinates, filled by SplitAtPlane. With fewer than
	/// three points, bounding boxes fall back to the full rectangle.
	/// </summary>
	[JsonIgnore]
	public IList<dvec2> Mask { get; } = new List<dvec2>();

	/// <summary>
	/// Spacing of pixel centres, for example 25400 / 300 ≈ 84.67 per pixel.
	/// </summary>
	[JsonIgnore]
	public dvec2 PointDistance =>
		_inchToUm / this.MarkerProfile.Resolution;

	#endregion

	#region IMarkableElementWithInputFile members

	public string FilePath
	{
		// Embedded bitmaps report an empty path. The setter writes to whichever holder
		// BitmapHolder currently resolves to.
		get => this.BitmapHolder.IsEmbedded ? string.Empty : this.BitmapHolder.Path;
		set => this.BitmapHolder.Path = value;
	}

	#endregion

	#region Constructors and Destructors

	protected BaseMarkableBitmapGraphic()
	{
		// The cached holder must exist before any manager assignment, because the BitmapManager
		// setter reads it.
		this.SupportIterationLevel = false;
		this.CachedBitmapHolder    = new BitmapHolder();
		InjectDependencies();
	}

	#endregion

	#region Private functions

	private void InjectDependencies()
	{
		// Replaces any profile the configuration already had, so the MarkerProfile cast holds.
		this.MarkableConfiguration.MarkerProfile = InstanceResolver.Create<BitmapMarkerProfile>();
		_pathFactory                             = InstanceResolver.Create<Func<bool, VectorGraphicPath>>();
	}

	#endregion

	#region Protected functions

	/// <summary>
	/// Without a manager ResourceID becomes -1.
	/// </summary>
	protected void LoadFromFile(string filePath, bool useFromCache) =>
		this.ResourceID = this.BitmapManager?.LoadFromFile(filePath, useFromCache) ?? -1;

	protected void InvokeBitmapManagerRequested(bool doEmbed, bool showBitmapManager)
	{
		this.BitmapManagerRequested?.Invoke(doEmbed, showBitmapManager);
	}

	#endregion

	#region Public functions

	/// <summary>
	/// Cached bounding boxes are dropped only when the element is dirty. BuildContent runs on every
	/// call.
	/// </summary>
	public sealed override void Rebuild(dmat4 modelMatrix)
	{
		if (this.IsDirty)
		{
			this.BoundingBoxMap.Clear();
		}

		BuildContent();
	}

	/// <summary>
	/// Implementations return the bitmap as scanned under the given transformation. Its pixels
	/// drive delay counts, trimmed scan lines and trimmed bounding boxes.
	/// </summary>
	public abstract BitmapHolder GetProcessedBitmap(dmat4 transformation);

	/// <summary>
	/// Both conversions replace ResourceID with the id the manager returns, or -1 when there is no
	/// manager.
	/// </summary>
	public void ConvertToEmbedded() => this.ResourceID = this.BitmapManager?.CopyToEmbedded(this.ResourceID) ?? -1;

	public void ConvertToNonEmbedded(string filePath, bool shouldOverwrite) =>
		this.ResourceID =
			this.BitmapManager?.CopyToNonEmbedded(this.ResourceID, filePath, shouldOverwrite) ?? -1;

	/// <summary>
	/// Accumulates jump distance, mark distance and a count of per-pixel or per-line delays for all
	/// executions. These become time as jump/JumpSpeed + mark/MarkSpeed + delays*timePerDelay +
	/// JumpDelay, with the sum divided by 1000 and read as milliseconds.
	/// </summary>
	public JobElementStatistics GetExecutionStats(MarkerPen      pen,
	                                              double         accelerationTime,
	                                              LaserProfile   laserProfile,
	                                              dmat4          transformation,
	                                              dvec3?         startPosition,
	                                              int            executions)
	{
		var stats = new JobElementStatistics();

		// A ResourceID of 0 or a near-zero speed returns empty statistics, which avoids dividing
		// by a zero speed below.
		if (this.ResourceID == 0 || Math.Abs(pen.JumpSpeed ?? 0) < _delta || Math.Abs(pen.MarkSpeed ?? 0) < _delta)
		{
			return stats;
		}

		var distanceMark = 0.0;
		var distanceJump = 0.0;
		var delays       = 0;

		bool horizontal = this.MarkerProfile.IsHorizontalScanDirection;

		dvec2 scale = Utils.GetScaleAbs(transformation);
		// Pixel counts follow the transformation's absolute scale, so 100×50 px at scale 2 becomes
		// 200×100.
		var pixelSize = new ivec2((int)Math.Round(this.PixelSize.x * scale.x),
		                               (int)Math.Round(this.PixelSize.y * scale.y));
		// dim1 is the pixel count along one scan line and dim2 the number of scan lines. Vertical
		// scanning swaps the axes, and size is swapped the same way.
		int dim1 = horizontal ? pixelSize.x : pixelSize.y;
		int dim2 = horizontal ? pixelSize.y : pixelSize.x;
		var pixel = new ivec2(dim1, dim2);
		dvec2 scaledSize = this.Size * scale;
		var size = new dvec2(horizontal ? scaledSize.x : scaledSize.y, horizontal ? scaledSize.y : scaledSize.x);

		// Every counted delay costs jump and mark delay plus gate hold and setup. Grid mode adds
		// acceleration time and other modes add exposure time.
		double timePerDelay = (pen.JumpDelay ?? 0) +
		               (pen.MarkDelay ?? 0) +
		               (laserProfile is null
			                ? 0
			                : laserProfile.GateHold + laserProfile.GateSetup);

		timePerDelay += this.MarkerProfile.BitmapMode == BitmapMode.Grid
			         ? accelerationTime
			         : this.MarkerProfile.ExposureTime;

		// These defaults hold for untrimmed scanning. The trimmed branch overwrites them with the
		// first and last marked line.
		dvec2 endPositionBitamp = GetEndPosition();
		dvec2 startPositionBitmap = GetStartPosition();

		if (!this.MarkerProfile.TrimScanLine)
		{
			if (this.MarkerProfile.Bidirectional)
			{
				// Bidirectional lines are joined by steps across the cross direction, totalling
				// its full extent.
				distanceJump += size.y * executions;
			}
			else
			{
				// Each return jump crosses back one line length plus one line pitch. With size
				// 10×4 and 5 lines: pitch 1, sqrt(101) ≈ 10.05 per return, times 4 ≈ 40.2.
				double tmpDist = Math.Sqrt(size.x * size.x + Math.Pow(size.y / (pixel.y - 1), 2));
				distanceJump += tmpDist * (pixel.y - 1) * executions;
			}

			// Grid marks every full line and counts one delay per line. Other modes count one
			// delay per pixel with non-zero alpha and treat line travel as jumping.
			if (this.MarkerProfile.BitmapMode == BitmapMode.Grid)
			{
				delays += pixel.y * executions;
				distanceMark += size.x * pixel.y * executions;
			}
			else
			{
				BitmapHolder bitmapHolder = GetProcessedBitmap(transformation);
				int pixels = bitmapHolder.Bitmap.Pixels.Count(x => x.Alpha > 0);
				delays += pixels * executions;
				distanceJump += size.x * pixel.y * executions;
			}
		}
		else
		{
			var pixelMap = GetProcessedBitmap(transformation)
			              .Bitmap.Pixels.Select(x => x.Alpha)
			              .ToArray();

			// Half extents are untransformed. The transformation is applied per line in GetMinMax.
			double maxX = this.Size.x / 2.0;
			double maxY = this.Size.y / 2.0;

			double dx = pixelSize.x > 1 ? 2 * maxX / (pixelSize.x - 1) : 0.0;
			double dy = pixelSize.y > 1 ? 2 * maxY / (pixelSize.y - 1) : 0.0;

			var index = 0;

			var vectorLine = new byte[dim1];

			dvec3? lastPoint = null;

			// i picks the pixel row or column from the last down to 0, while index places the
			// geometric line from -max upward. Odd i is reversed in both geometry and read order
			// when bidirectional.
			for (int i = dim2 - 1; i >= 0; i--)
			{
				bool reverse = this.MarkerProfile.Bidirectional && i % 2 != 0;
				GetMinMax(index, out dvec3 start, out dvec3 end, reverse);

				for (int j = 0; j < dim1; j++)
				{
					vectorLine[j] = GetPixelValue(reverse
						                              ? dim1 - 1 - j
						                              : j,
					                              i);
				}

				// Lines with no pixel above the threshold are skipped completely and add no
				// distance, delays or jumps.
				if (TrimScanLine(vectorLine, ref start, ref end, out int pixelsCurrentLine, this.MarkerProfile.BitmapMode == BitmapMode.Line))
				{
					// The jump runs from the previous marked line's end. The first marked line
					// instead sets the start position.
					if (lastPoint is not null)
					{
						distanceJump += (start - lastPoint.Value).Length * executions;
					}
					else
					{
						// GetMinMax transforms without the offset, so the point is mapped back with w = 0.
						startPositionBitmap = (transformation.Inverse * new dvec4(start, 0)).xy;
					}

					if (this.MarkerProfile.BitmapMode == BitmapMode.Grid)
					{
						distanceMark += (end - start).Length * executions;
						delays += executions;
					}
					else
					{
						delays += pixelsCurrentLine * executions;
						distanceJump += (end - start).Length * executions;
					}

					// Updated on every marked line, so after the loop these hold the last marked
					// line's end.
					lastPoint        = end;
					endPositionBitamp = (transformation.Inverse * new dvec4(end, 0)).xy;
				}

				index++;
			}

			// Horizontal line k lies at y = -maxY + k*dy, running from -maxX to maxX. With maxY 2
			// and 5 lines, dy is 1, so k = 0 gives y = -2 and k = 4 gives y = 2.
			void GetMinMax(int lineIndex, out dvec3 lineStart, out dvec3 lineEnd, bool reverseLine)
			{
				if (horizontal)
				{
					double offsetY = -maxY + lineIndex * dy;
					lineStart = Utils.TransformPoint(new dvec3(-maxX, offsetY, 0), transformation, false);
					lineEnd   = Utils.TransformPoint(new dvec3(maxX,  offsetY, 0), transformation, false);
				}
				else
				{
					double offsetX = -maxX + lineIndex * dx;
					lineStart = Utils.TransformPoint(new dvec3(offsetX, -maxY, 0), transformation, false);
					lineEnd   = Utils.TransformPoint(new dvec3(offsetX, maxY,  0), transformation, false);
				}

				if (reverseLine)
				{
					(lineStart, lineEnd) = (lineEnd, lineStart);
				}
			}

			byte GetPixelValue(int dim1Index, int dim2Index) =>
				pixelMap[horizontal
					         ? pixelSize.x * dim2Index + dim1Index
					         : pixelSize.x * (pixelSize.y - 1 - dim1Index) + (pixelSize.x - 1 - dim2Index)];

			// Finds the first and last value above 255 - WhitePixelThreshold and moves the
			// endpoints to them. With 10 values, first 2 and last 6: step = span/9, start moves 2
			// steps, end moves back 3, and numPixels is 5.
			bool TrimScanLine(byte[] values, ref dvec3 lineStart, ref dvec3 lineEnd, out int numPixels, bool onlyNonWhite)
			{
				numPixels = 0;
				int  first = 0;
				int  last  = values.Length - 1;
				bool found = false;

				for (int p = 0; p < values.Length; p++)
				{
					if (values[p] > 255 - this.MarkerProfile.WhitePixelThreshold)
					{
						first = p;
						found = true;
						break;
					}
				}

				if (!found)
				{
					return false;
				}

				for (int p = values.Length - 1; p >= 0; p--)
				{
					if (values[p] > 255 - this.MarkerProfile.WhitePixelThreshold)
					{
						last = p;
						break;
					}
				}

				int count = values.Length;
				numPixels = last - first + 1;
				dvec3 step = (lineEnd - lineStart) / (double)(count - 1);
				lineStart += first * step;
				lineEnd   -= (count - 1 - last) * step;

				// In line mode, only values above zero inside the trimmed span are counted as
				// pixels.
				if (onlyNonWhite)
				{
					int nonWhite = 0;
					for (int p = first; p <= last; p++)
					{
						if (values[p] > 0)
						{
							nonWhite++;
						}
					}

					numPixels = nonWhite;
				}

				return true;
			}
		}

		if (startPosition is not null)
		{
			// Adds the approach jump from the given position to the translated scan start, using w
			// = 1.
			distanceJump += ((transformation * new dvec4(startPositionBitmap, 0, 1)).xyz - startPosition.Value)
			               .Length;
		}

		if (executions > 1)
		{
			// Each extra execution jumps from the end back to the start. The difference uses w =
			// 0, so only the linear part applies: 3 executions add 2 such jumps.
			distanceJump += (executions - 1)
			               * ((transformation *
			                   new dvec4(startPositionBitmap - endPositionBitamp, 0, 0))
			                  .xyz
			                 .Length);
		}

		// ScanLines reports all dim2 lines, including any skipped by trimming.
		var contourStatistics = new ListTypeStatistics
		           {
			           PathCount     = executions,
			           ExecutionTime = TimeSpan.FromMilliseconds((distanceJump / (pen.JumpSpeed ?? 0)
				                                                      + distanceMark
				                                                      / (pen.MarkSpeed ??
				                                                      0)
				                                                      + delays * timePerDelay
				                                                      + (pen.JumpDelay ??
				                                                      0)) / 1000),
			           JumpLength    = distanceJump,
			           MarkLength    = distanceMark,
			           CommandCount  = 1,
			           ScanLines     = dim2
		           };


		stats.EndPoint = (transformation * new dvec4(endPositionBitamp, 0, 1)).xyz;
		stats.Contour  = contourStatistics;

		return stats;
	}

	public TimeSpan GetExecutionTime(MarkerPen      pen,
	                                 double         accelerationTime,
	                                 LaserProfile   laserProfile,
	                                 dmat4          transformation,
	                                 dvec3?         startPosition,
	                                 int            executions) =>
		GetExecutionStats(pen, accelerationTime, laserProfile, transformation, startPosition, executions)
		   .GetExecutionTime();

	public dvec2 GetStartPosition()
	{
		// Gives the corner where scanning begins, in centred untransformed coordinates.
		// LeftToRight and BottomToTop both give (-w/2, -h/2). Unknown directions throw.
		dvec2 res = this.MarkerProfile.ScanDirection switch
		                 {
			                 ScanDirection.LeftToRight => -this.Size / 2,
			                 ScanDirection.RightToLeft => this.Size / 2 * new dvec2(-1, 1),
			                 ScanDirection.BottomToTop => -this.Size / 2,
			                 ScanDirection.TopToBottom => this.Size / 2 * new dvec2(1, -1),
			                 _ => throw new ArgumentException("Unknown scan direction")
		                 };

		return res;
	}

	public dvec2 GetEndPosition()
	{
		bool isHorizontal;
		bool isLowToHigh;
		switch (this.MarkerProfile.ScanDirection)
		{
			case ScanDirection.LeftToRight:
				// x ends at +w/2 unless scanning is bidirectional with an even row count. For
				// example, 4 bidirectional rows end at -w/2.
				isHorizontal = !this.MarkerProfile.Bidirectional || this.PixelSize.y % 2 != 0;
				isLowToHigh    = true;
				break;
			case ScanDirection.RightToLeft:
				isHorizontal = !this.MarkerProfile.Bidirectional || this.PixelSize.y % 2 != 0;
				isLowToHigh    = false;
				break;
			case ScanDirection.BottomToTop:
				isHorizontal = true;
				// For vertical directions, y is +h/2 unless scanning is bidirectional with an even
				// column count.
				isLowToHigh    = !this.MarkerProfile.Bidirectional || this.PixelSize.x % 2 != 0;
				break;
			case ScanDirection.TopToBottom:
				isHorizontal = false;
				isLowToHigh    = !this.MarkerProfile.Bidirectional || this.PixelSize.x % 2 != 0;
				break;
			default:
				throw new ArgumentException("Unknown scan direction");
		}

		dvec2 h = this.Size / 2.0;

		var x = isHorizontal ? h.x : -h.x;
		var y = isLowToHigh ? h.y : -h.y;
		return new dvec2(x, y);
	}

	/// <summary>
	/// Builds a path starting at (-w/2, -h/2), then visiting (w/2, -h/2), (w/2, h/2) and (-w/2,
	/// h/2), and returning to the start.
	/// </summary>
	public VectorGraphicPath GetOutline()
	{
		var start = new dvec3(-this.Size / 2, 0);
		VectorGraphicPath res = _pathFactory(false);
		res.PenNumber = this.PenNumber;

		res.Location = start;
		var list = new List<dvec3>(4)
		           {
			           new(this.Size.x / 2.0, -this.Size.y / 2.0, 0),
			           new(this.Size / 2, 0),
			           new(-this.Size.x / 2, this.Size.y / 2, 0),
			           start
		           };

		res.PolyLineTo(list);
		return res;
	}

	#endregion

	#region Protected Members

	/// <summary>
	/// Only the transformed box honours TrimScanLine. The untransformed box always uses the mask or
	/// the rectangle.
	/// </summary>
	protected override Cuboid GetTransformedBoundingBox(dmat4 transformation)
		=> DoGetBoundingBox(transformation, useTrimmScanLines: true);

	protected override Cuboid GetNontransformedBoundingBox()
		=> DoGetBoundingBox(dmat4.Identity, useTrimmScanLines: false);

	/// <summary>
	/// With trimming, each bitmap row contributes its leftmost and rightmost pixel that has zero
	/// red and alpha above the threshold. These are placed on a grid that starts at the top-left
	/// (-w/2, h/2), with dy negative going down. Otherwise the mask or rectangle corners are used.
	/// All points are transformed with w = 1 and enclosed by min and max.
	/// </summary>
	private Cuboid DoGetBoundingBox(dmat4 transformation, bool useTrimmScanLines)
	{
		List<dvec2> toBeTransformed;
		if (useTrimmScanLines && MarkerProfile.TrimScanLine)
		{
			SKBitmap bitmap          = GetProcessedBitmap(transformation).Bitmap;
			toBeTransformed = new List<dvec2>();
			bool[] isNonWhite = bitmap.Pixels
			                          .Select(x => x.Red == 0 && x.Alpha > 255 - MarkerProfile.WhitePixelThreshold)
			                          .ToArray();
			dvec2 position  = Size / 2.0 * new dvec2(-1, 1);
			double    dx        = Size.x / (bitmap.Width - 1);
			double    dy        = -Size.y / (bitmap.Height - 1);
			for (int y = 0; y < bitmap.Height; y++)
			{
				dvec2? minimalDvec2 = null;
				for (int x = 0; x < bitmap.Width; x++)
				{
					int index = y * bitmap.Width + x;
					if (isNonWhite[index])
					{
						minimalDvec2 = position + new dvec2(x * dx, y * dy);
						break;
					}
				}

				if (minimalDvec2 is null)
				{
					continue;
				}


				toBeTransformed.Add((dvec2)minimalDvec2);
				for (int x = bitmap.Width - 1; x >= 0; x--)
				{
					int index = y * bitmap.Width + x;
					if (isNonWhite[index])
					{
						var maximalDvec2 = position + new dvec2(x * dx, y * dy);
						toBeTransformed.Add(maximalDvec2);

						break;
					}
				}
			}

			if (toBeTransformed.Count == 0)
			{
				// When no pixel qualifies, the result is a zero-size box at the transformation's
				// translation.
				return new Cuboid
				                  {
					                  Origin = transformation.Column3.xyz
				                  };
			}
		}
		else
		{
			if (this.Mask.Count < 3)
			{
				toBeTransformed = new List<dvec2>(4)
				              {
					              this.Size / 2,
					              this.Size * new dvec2(1,  -1) / 2,
					              this.Size * new dvec2(-1, -1) / 2,
					              this.Size * new dvec2(-1, 1) / 2
				              };
			}
			else
			{
				toBeTransformed = this.Mask.ToList();
			}
		}


		// Starting from the extremes lets the first point set both bounds.
		var min = dvec3.MaxValue;
		var max = dvec3.MinValue;

		foreach (dvec2 point in toBeTransformed)
		{
			var vector3 = (transformation * new dvec4(point, 0, 1)).xyz;
			min = dvec3.Min(vector3, min);
			max = dvec3.Max(vector3, max);
		}

		return new Cuboid
		       {
			       Size   = new dvec3(max - min),
			       Origin = min
		       };
	}

	#endregion

	#region Public Virtuals

	public override (BaseMarkableJobElement, BaseMarkableJobElement) SplitAtPlane(Func<BaseMarkableJobElement> jobElementFactory,
	                                                                                    dvec3                        p0,
	                                                                                    dvec3                        p1,
	                                                                                    dvec3                        p2,
	                                                                                    dmat4                        transformation,
	                                                                                    MarkingMode                  markingMode,
	                                                                                    double                       deltaPositiveSide = 0,
	                                                                                    double                       deltaNegativeSide = 0)
	{
		// Both halves share the manager and ResourceID, so they reference the same bitmap and
		// differ only in their Mask. p0 takes the negative side and p1 the positive side.
		var p0Element = (BaseMarkableBitmapGraphic)jobElementFactory();
		var p1Element = (BaseMarkableBitmapGraphic)jobElementFactory();

		p0Element.Executions = p1Element.Executions = this.Executions;
		p0Element.PenNumber  = p1Element.PenNumber = this.PenNumber;
		p0Element.BitmapManager = p1Element.BitmapManager = this.BitmapManager;
		p0Element.ResourceID = p1Element.ResourceID = this.ResourceID;
		p0Element.PluginMetadata.ShortLabel = (p1Element.PluginMetadata.ShortLabel = PluginMetadata.ShortLabel);
		p0Element.Condition.CopyFrom(this.Condition);
		p1Element.Condition.CopyFrom(this.Condition);
		p0Element.MarkableConfiguration.CopyFrom(this.MarkableConfiguration);
		p1Element.MarkableConfiguration.CopyFrom(this.MarkableConfiguration);

		var positions = this.Mask.ToList();

		// An empty mask is replaced by the rectangle corners so there is a polygon to clip.
		if (positions.Count == 0)
		{
			var deltas = this.Size / 2;
			positions.Add(deltas);
			positions.Add(deltas * (dvec2)new ivec2(1,  -1));
			positions.Add(deltas * (dvec2)new ivec2(-1, -1));
			positions.Add(deltas * (dvec2)new ivec2(-1, 1));
		}

		var vgElementTiler = VectorGraphicElementTilerFactory();
		vgElementTiler.GeneratePlanes(p0, p1, p2, transformation, deltaPositiveSide, deltaNegativeSide);
		var spaceBounds = positions
		                 .Select(x => vgElementTiler.GetSpaceDualBound(new dvec3(x, 0)))
		                 .ToList();

		// When nothing lies on the positive side, p0 gets the whole element. An empty source mask
		// stays empty, so the full rectangle applies.
		if (spaceBounds.All(x => x != VectorGraphicElementTiler.Space.Positive))
		{
			p0Element.Mask.AddRange(this.Mask);

			return (p0Element, null);
		}

		if (spaceBounds.All(x => x != VectorGraphicElementTiler.Space.Negative))
		{
			p1Element.Mask.AddRange(this.Mask);
			return (null, p1Element);
		}

		// Repeating the first point closes the polygon, so the last edge is tested too.
		positions.Add(positions[0]);

		var spaceShifted  = vgElementTiler.GetSpaceSingleBound(vgElementTiler.Plane, new dvec3(positions[0], 0));
		// A first point on the negative side starts in p0. A positive or neutral first point
		// starts in p1.
		var shiftedMask   = spaceShifted == VectorGraphicElementTiler.Space.Negative ? p0Element.Mask : p1Element.Mask;
		shiftedMask.Add(positions[0]);

		for (int i = 1; i < positions.Count; i++)
		{
			dvec2 positionB = positions[i];
			VectorGraphicElementTiler.Space spaceB = vgElementTiler.GetSpaceSingleBound(vgElementTiler.Plane, new dvec3(positionB, 0));
			// Neutral points stay with the current side and never cause a switch.
			if (spaceB == VectorGraphicElementTiler.Space.Neutral || spaceB == spaceShifted)
			{
				shiftedMask.Add(positionB);
				continue;
			}

			var posAPrim = new dvec3(positionB, 0);
			var posBPrim = new dvec3(positions[i - 1], 0);
			var vDist    = posAPrim - posBPrim;
			// Solves plane·(A + t(A−B)) = 0. For plane x = 0 with A = (2, 0) and B = (-2, 0), t =
			// -2/4 = -0.5, which gives the point (0, 0).
			double scalar = -dvec4.Dot(new dvec4(posAPrim, 1), vgElementTiler.Plane) / dvec3.Dot(vDist, vgElementTiler.Plane.xyz);

			var pointOfIntersection = posAPrim + scalar * vDist;

			shiftedMask.Add(pointOfIntersection.xy);
			shiftedMask = spaceShifted == VectorGraphicElementTiler.Space.Negative ? p1Element.Mask : p0Element.Mask;
			shiftedMask.Add(pointOfIntersection.xy);
			shiftedMask.Add(positionB);

			// After each crossing the points that follow go to the other half, which received the
			// intersection point too.
			spaceShifted = spaceShifted == VectorGraphicElementTiler.Space.Negative ? VectorGraphicElementTiler.Space.Positive : VectorGraphicElementTiler.Space.Negative;
		}


		// Drops the closing duplicate left by repeating the first point.
		if (p0Element.Mask.First() == p0Element.Mask.Last())
		{
			p0Element.Mask.RemoveAt(p0Element.Mask.Count - 1);
		}


		if (p1Element.Mask.First() == p1Element.Mask.Last())
		{
			p1Element.Mask.RemoveAt(p1Element.Mask.Count - 1);
		}

		return (p0Element, p1Element);
	}

	#endregion

	/// <summary>
	/// Derived classes raise the dialog through this method. Overrides can intercept a request
	/// before subscribers see it.
	/// </summary>
	protected virtual void OnPowerMappingDialogRequested(PowerMappingDialogRequest e)
	{
		this.PowerMappingDialogRequested?.Invoke(e);
	}
}
