/*
 * Provides shared support for fills of flat vector paths: Execute checks the profile and that all
 * points share one z, then calls the subclass's DoExecute. The helpers convert between
 * VectorGraphicPath and Clipper2 integer paths through a transformation and ScaleFactor, build
 * padded masks, clip, rotate, take bounds and put clipped hatch segments into line order.
 * ScaleFactor is set by each Execute call and read by the conversion and offset helpers, so they
 * belong inside DoExecute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using GlmSharp;
using MIConvexHull;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using TECIT.TBarCode;

namespace OBNELIN.Marker.VectorGraphicElement.Filling {
  internal abstract class BaseFiller {
    private Func<VectorGraphicLayer> _layerFactory;
    private VectorGraphicOptimizer _vectorGraphicOptimizer;

    protected abstract IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> commands, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread);
    protected Func<bool, VectorGraphicPath> PathFactory { get; set; }

    /// <summary>
    /// Tolerance for approximate comparisons, applied to doubles and to integer Clipper coordinates
    /// alike; on integers 'a &lt; b + Delta' acts as 'a &lt;= b'.
    /// </summary>
    protected double Delta { get; }
    /// <summary>
    /// Converts drawing units to integer units: at 1000, an x of 1.2345 becomes 1234 after
    /// truncation.
    /// </summary>
    protected double ScaleFactor { get; set; }

    protected BaseFiller() {
      Delta = 0.0000005;

      InjectDependencies();
    }

    private void InjectDependencies() {
      _layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
      PathFactory = InstanceResolver.Create<Func<bool, VectorGraphicPath>>();
      _vectorGraphicOptimizer = InstanceResolver.Create<VectorGraphicOptimizer>();
    }

    /// <summary>
    /// Padding and clipping zone are accepted when above -Delta, so tiny negative values count as
    /// zero. ScaleFactor must exceed Delta.
    /// </summary>
    public IList<IList<VectorGraphicPath>> Execute(IList<VectorGraphicPath> paths, BaseFillingProfile baseFillingProfile, dmat4 tranformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread = true) {
      // Set data
      ScaleFactor = baseFillingProfile.ScaleFactor;
      if (baseFillingProfile.Padding < Delta && Math.Abs(baseFillingProfile.Padding) >= Delta) throw new ArgumentException("Padding must be at least zero");
      if (baseFillingProfile.NonShiftingPadding < Delta && Math.Abs(baseFillingProfile.NonShiftingPadding) >= Delta) throw new ArgumentException("Clipping zone must be at least zero");
      if (ScaleFactor <= Delta) throw new ArgumentException("ScaleFactor must be greater than zero");

      // Validate elements on same plane
      var z = paths.FirstOrDefault()?.Location.z ?? 0;
      // Each location and each command point must match the first path's z within Delta; an empty
      // list passes the check.
      foreach (var path in paths) {
        if (Math.Abs(path.Location.z - z) >= Delta) throw new ArgumentException("Filling is only supported for 2D vectors");
        foreach (var command in path.Commands)
          for (var i = 0; i < command.PointCount; i++)
            if (Math.Abs(command[i].z - z) >= Delta) throw new ArgumentException("Filling is only supported for 2D vectors");
      }

      var pathCollection = DoExecute(paths, baseFillingProfile, tranformation, sequenceCount, sequenceOffset, referenceMask, shouldMultiThread);
      return pathCollection;
    }

    /// <summary>
    /// The paths are rebuilt via PathFactory and CopyFrom in a temporary layer, so the optimizer
    /// flattens those rather than the input list. Each Path64 is the path's Location followed by
    /// its polyline points. Non-geometric commands are skipped, and any other geometric command
    /// throws.
    /// </summary>
    protected Paths64 ToInternalPaths(IList<VectorGraphicPath> paths, dmat4 transformation) {
      var layer = _layerFactory();
      foreach (var path in paths) {
        var clonedPath = PathFactory(false);
        clonedPath.CopyFrom(path);
        layer.InsertPath(layer.Paths.Count, clonedPath);
      }

      // clean up result
      _vectorGraphicOptimizer.ReplaceAllCommandsByPolylines(layer, 500, 10);

      var paths64 = new Paths64();
      foreach (var path in layer.Paths) {
        // With w set to 0 only the matrix's linear part applies, so any translation is dropped.
        // The cast truncates toward zero: 2.7 and -0.35 at ScaleFactor 10 give 27 and -3.
        var gp = new Func<dvec3, Point64>(point => {
          var preConverted = transformation * new dvec4(point, 0) * ScaleFactor;
          return new Point64((long)preConverted.x, (long)preConverted.y);
        });

        var path64 = new Path64() {gp(path.Location)};
        paths64.Add(path64);

        foreach (var command in path.Commands) {
          if (!command.IsGeometric) continue;
          switch (command) {
            case PolyLineMetafileCommand polyLineMetafileCommand: {
              foreach (var p in polyLineMetafileCommand.Points) path64.Add(gp(p));
              break;
            }
            default:
              throw new NotImplementedException("Non polyline is not supported...");
          }
        }
      }

      layer.Dispose();
      return paths64;
    }

    /// <summary>
    /// Reverses ToInternalPaths: it divides by ScaleFactor and applies the inverse, again with w 0.
    /// The first point becomes the Location and the rest form one polyline. Every path needs at
    /// least one point, because index 0 is read unconditionally.
    /// </summary>
    protected IList<VectorGraphicPath> FromInternalPaths(Paths64 internalPaths, dmat4 transformation) {
      var invTransformation = transformation.Inverse;
      IList<VectorGraphicPath> result = new List<VectorGraphicPath>();
      foreach (var path64 in internalPaths) {
        var path = PathFactory(false);
        path.Location = (invTransformation * new dvec4(path64[0].X / ScaleFactor, path64[0].Y / ScaleFactor, 0, 0)).xyz;
        var points = new List<dvec3>();
        for (var i = 1; i < path64.Count; i++) points.Add((invTransformation * new dvec4(path64[i].X / ScaleFactor, path64[i].Y / ScaleFactor, 0, 0)).xyz);
        path.PolyLineTo(points);

        result.Add(path);
      }

      return result;
    }

    protected Paths64 RotatePaths(Paths64 srcPaths, double angle) {
      var result = new Paths64();
      result.AddRange(srcPaths.Select(srcPath => RotatePath(srcPath, angle)));
      return result;
    }

    /// <summary>
    /// Merges the mask outlines by an EvenOdd union. A padding farther than Delta from zero then
    /// offsets them in integer units, where a positive value grows them and a negative one shrinks
    /// them, with ArcTolerance scaled by ScaleFactor. ClosePaths runs on both the union and the
    /// final result, because Clipper output does not repeat the first point.
    /// </summary>
    protected Paths64 GenerateClippedMaskingSolution(Paths64 rsubject, BaseFillingProfile fillingProfile, double padding) {
      // merge masking paths
      var mergedMaskingPaths = Clipper.Union(rsubject, FillRule.EvenOdd);
      ClosePaths(mergedMaskingPaths);

      Paths64 clippedMaskingSolution;
      if (Math.Abs(padding) > Delta) {
        // apply padding
        var clipperOffset = new ClipperOffset(fillingProfile.MiterLimit, ScaleFactor * fillingProfile.ArcTolerance, false, false);
        clipperOffset.AddPaths(mergedMaskingPaths, fillingProfile.JoinType, fillingProfile.EndType);
        clippedMaskingSolution = new Paths64();
        clipperOffset.Execute(padding, clippedMaskingSolution);
      }
      else clippedMaskingSolution = mergedMaskingPaths;

      // close paths
      ClosePaths(clippedMaskingSolution);

      return clippedMaskingSolution;
    }

    /// <summary>
    /// Truncates each coordinate: rotating (100, 0) by π/2 gives (0, 100), since the x of about
    /// 6e-15 becomes 0.
    /// </summary>
    private Path64 RotatePath(Path64 srcPath, double angle) {
      var rotatedPath = new Path64();
      var rads = angle;
      var cosA = Math.Cos(rads);
      var sinA = Math.Sin(rads);
      foreach (var p in srcPath) {
        var rotatedPoint = new Point64 {
          X = (long)(p.X * cosA - p.Y * sinA),
          Y = (long)(p.Y * cosA + p.X * sinA)
        };
        rotatedPath.Add(rotatedPoint);
      }

      return rotatedPath;
    }

    /// <summary>
    /// A reference mask's min-z face is scaled by ScaleFactor but left untransformed, because
    /// identity is passed. Without a mask, the bounds of the masking solution are used.
    /// </summary>
    protected Rect64 CalculateBoundingBoxBorders(Paths64 clippedMaskingSolution, Cuboid referenceMask, dmat4 scaleMatrix) {
      Rect64 bounds;
      if (referenceMask != null) {
        var refMaskPath = PathFactory(false);
        refMaskPath.Location = referenceMask.MinMinMin;
        refMaskPath.LineTo(referenceMask.MaxMinMin);
        refMaskPath.LineTo(referenceMask.MaxMaxMin);
        refMaskPath.LineTo(referenceMask.MinMaxMin);
        refMaskPath.LineTo(referenceMask.MinMinMin);
        var refMask64 = ToInternalPaths(new List<VectorGraphicPath> { refMaskPath }, dmat4.Identity);
        bounds = Clipper.GetBounds(refMask64);
      }
      else {
        bounds = Clipper.GetBounds(clippedMaskingSolution);
      }

      return bounds;
    }

    /// <summary>
    /// Builds a closed five-point rectangle. In Rect64 top is the smaller y, so subtracting from
    /// top and adding to bottom widens every side. Only inverted profiles add a quiet zone:
    /// QuietZone 0.5 at ScaleFactor 10 adds 5 per side.
    /// </summary>
    protected Path64 GetBoundingBox(Rect64 bounds, IInvertableBarcodeProfile profile) {
      var quietZone = profile.Invert ? (int)Math.Round(profile.QuietZone * ScaleFactor) : 0;

      Path64 boundaryRectangle;
      var rectangle = new Path64();
      var path = new Path64() {
        new Point64(bounds.left - quietZone, bounds.bottom + quietZone),
        new Point64(bounds.left - quietZone, bounds.top - quietZone),
        new Point64(bounds.right + quietZone, bounds.top - quietZone),
        new Point64(bounds.right + quietZone, bounds.bottom + quietZone),
        new Point64(bounds.left - quietZone, bounds.bottom + quietZone)
      };

      foreach (var point64 in path) rectangle.Add(point64);
      boundaryRectangle = rectangle;
      return boundaryRectangle;
    }

    /// <summary>
    /// Gives each path a key from its first point: x for vertical hatching, otherwise the intercept
    /// y - tan(angle)·x, negated when NeedSortOrderAdjustment holds. Each clipped segment joins the
    /// unclipped line whose key is within delta. Lines are then walked in ascending key order, and
    /// their segments are sorted and reversed in place where needed. The second result holds each
    /// output path's line key and is null when there are no clipped paths.
    /// </summary>
    protected (Paths64 Paths, IList<long> UnclippedYIntersects) SortHatchLines(Paths64 clippedPaths, Paths64 unclippedPaths, double angle, long delta, bool isBidirectional) {
      if (!clippedPaths.Any()) return (new Paths64(), default);
      var isVertical = IsVertical(angle);
      var needSortOrderAdjustment = NeedSortOrderAdjustment(angle);
      var unclippedYIntersects = GetYIntersects(unclippedPaths);
      var clippedYIntersects = GetYIntersects(clippedPaths);


      unclippedYIntersects.Sort();
      // Unclipped keys must be distinct, because ToDictionary throws on a duplicate.
      var unclippedMap = unclippedYIntersects.ToDictionary(x => x, _ => new Paths64());

      // Map clipped paths to corresponding unclipped paths using binary search
      for (var i = 0; i < clippedYIntersects.Count; i++) {
        var clippedYIntersect = clippedYIntersects[i];
        // The entry at the insertion point is tried before the one below it, so the first key
        // within delta wins rather than the nearest. With keys 10 and 20, delta 8 and clipped 13,
        // idx is 1 and the segment joins 20.
        var idx = unclippedYIntersects.BinarySearch(clippedYIntersect);
        if(idx<0) idx = ~idx;
        var mapped = false;
        if (idx < unclippedYIntersects.Count && !(Math.Abs(unclippedYIntersects[idx] - clippedYIntersect) > delta)) {
          unclippedMap[unclippedYIntersects[idx]].Add(clippedPaths[i]);
          mapped = true;
        }
        else if (idx > 0 && !(Math.Abs(unclippedYIntersects[idx - 1] - clippedYIntersect) > delta)) {
          unclippedMap[unclippedYIntersects[idx - 1]].Add(clippedPaths[i]);
          mapped = true;
        }

        if (!mapped) {
          throw new ApplicationException("Hatch lines cannot be calculated.");
        }
      }

      Func<Path64, long> sortFunc;
      Func<Path64, bool> compareAsc, compareDesc;
      // Vertical lines sort by y, descending unless adjusted; other lines sort by x, ascending
      // unless adjusted. On integers, compareAsc and compareDesc reduce to non-strict comparisons
      // of the first and last point.
      if (isVertical) {
        sortFunc = path => path.First().Y * (needSortOrderAdjustment ? 1 : -1);
        compareAsc = path => path.First().Y > path.Last().Y - Delta;
        compareDesc = path => path.First().Y < path.Last().Y + Delta;
      }
      else {
        sortFunc = path => path.First().X * (needSortOrderAdjustment ? -1 : 1);
        compareAsc = path => path.First().X < path.Last().X + Delta;
        compareDesc = path => path.First().X > path.Last().X - Delta;
      }

      var result = new Paths64();
      var unclippedYIntersectsResult = new List<long>();
      var lineIndex = 0;
      foreach (var unclippedYIntersect in unclippedYIntersects) {
        // Every key is in the map, and a line without segments still advances lineIndex, which
        // flips the bidirectional parity.
        if (!unclippedMap.TryGetValue(unclippedYIntersect, out var mappedPaths)) continue;

        if (isBidirectional) mappedPaths = new Paths64((lineIndex & 1) == 0 ? mappedPaths.OrderBy(sortFunc) : mappedPaths.OrderByDescending(sortFunc));
        else mappedPaths = new Paths64(mappedPaths.OrderBy(sortFunc));

        // Reverses the Path64 objects from clippedPaths in place. Off vertical, unidirectional and
        // even lines end up running toward smaller x and odd lines toward larger x. Vertical lines
        // follow the same pattern on y, with even lines running toward larger y. Segments whose
        // ends share that coordinate are always reversed.
        foreach (var pathsList in mappedPaths) {
          if (!isBidirectional) {
            if (compareAsc(pathsList)) pathsList.Reverse();
          }
          else {
            if ((lineIndex & 1) == 0) {
              if (compareAsc(pathsList)) pathsList.Reverse();
            }
            else {
              if (compareDesc(pathsList)) pathsList.Reverse();
            }
          }
        }

        result.AddRange(mappedPaths);
        unclippedYIntersectsResult.AddRange(mappedPaths.Select(_ => unclippedYIntersect));

        lineIndex++;
      }

      return (result, unclippedYIntersectsResult);

      // Paths must be non-empty, because First() throws otherwise. For angle π/4 and point (10,
      // 30), the key is 30 - 10 = 20.
      List<long> GetYIntersects(Paths64 paths) {
        var intersects = new List<long>();
        foreach (var path in paths) {
          var firstPoint = path.First();
          var coordinate = isVertical ? firstPoint.X : (long)(firstPoint.Y - Math.Tan(angle) * firstPoint.X);
          intersects.Add(coordinate * (needSortOrderAdjustment ? -1 : 1));
        }

        return intersects;
      }
    }

    /// <summary>
    /// Adds 2π before taking %, which keeps the sign in C#, so angles below -2π stay negative and
    /// never count as vertical. An angle of -π/2 maps to 3π/2 and does count.
    /// </summary>
    protected bool IsVertical(double angle) {
      var normalizedAngle = (angle + Math.PI * 2) % (Math.PI * 2);
      var result = Math.Abs(normalizedAngle - Math.PI / 2) < Delta ||
                   Math.Abs(normalizedAngle - (Math.PI * 1.5)) < Delta;
      return result;
    }

    /// <summary>
    /// Normalizes any angle to [0, 2π) and returns true on (π/2 - Delta, 3π/2 - Delta]. For
    /// example, π and π/2 give true, while 0 and 3π/2 give false.
    /// </summary>
    protected bool NeedSortOrderAdjustment(double angle) {
      var needSortOrderAdjustment = (angle % (Math.PI * 2) + Math.PI * 2) % (Math.PI * 2);
      return needSortOrderAdjustment > Math.PI / 2 - Delta && needSortOrderAdjustment <= Math.PI * 1.5 - Delta;
    }

    /// <summary>
    /// Clipper puts results from open subjects in the open list and results from closed subjects in
    /// the closed list, so only the list matching isOpen is returned.
    /// </summary>
    protected Paths64 Clip(Paths64 localInternalPaths, Paths64 localClippedMaskingSolution, bool isOpen) {
      var clipper = new Clipper64();
      if (!isOpen) clipper.AddSubject(localInternalPaths);
      else clipper.AddOpenSubject(localInternalPaths);

      clipper.AddClip(localClippedMaskingSolution);
      var closed = new Paths64();
      var open = new Paths64();
      clipper.Execute(ClipType.Intersection, FillRule.EvenOdd, closed, open);

      var clippedPaths = !isOpen ? closed : open;
      return clippedPaths;
    }

    protected void ClosePaths(Paths64 paths) {
      foreach (var path in paths)
        if (path.Count > 0 && path.Last() != path.First())
          path.Add(path[0]);
    }
  }
}
