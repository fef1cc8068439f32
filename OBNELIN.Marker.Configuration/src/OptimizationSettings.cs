/*
 * Holds the switches and tolerances for a set of path-processing passes, along with nested sort
 * options and drill-replacement options. OptimizationRequired reports whether any listed pass is
 * switched on. CopyFrom copies every value from another instance into this one, writing into the
 * existing nested objects instead of swapping them. Defaults come from the property initializers,
 * so a new instance starts with every boolean switch off.
 */
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Configuration
{
  public class OptimizationSettings
  {
    /// <summary>
    /// Get-only, so the nested object lives as long as this instance and CopyFrom fills it member
    /// by member.
    /// </summary>
    public SortSettings Sort { get; } = new SortSettings();

    public bool ClosePaths { get; set; }

    public bool CloseGaps { get; set; }

    public bool ChangeOrientation { get; set; }

    public bool ForceZCoordinatesToZero { get; set; }

    public bool RemoveDrills { get; set; }

    public bool RemoveDuplicates { get; set; }

    public bool RemoveStraightPoints { get; set; }

    public bool ReplaceStraightCurvesByLines { get; set; }

    public bool ReplaceArcsByCubicCurves { get; set; }

    public bool ReplaceByDrills { get; set; }

    /// <summary>
    /// CopyFrom writes into whatever instance this holds, so setting it to null makes CopyFrom
    /// throw NullReferenceException.
    /// </summary>
    public ReplaceByDrillSettings ReplaceByDrillSettings { get; set; } = new ReplaceByDrillSettings();

    public bool ConcatenateStraightLines { get; set; }

    public bool ConcatenateSimilarArcs { get; set; }

    public bool JoinLayers { get; set; }

    public bool GroupPathsByPen { get; set; }

    public bool JoinTouchingPaths { get; set; }

    public bool MergeJobElements { get; set; }


    // Tolerances 
    public double TolerancesLocation { get; set; } = 500;
    public double TolerancesCollinearityDistance { get; set; } = 100;
    /// <summary>
    /// Has no initializer and starts at 0, unlike the two tolerances above.
    /// </summary>
    public int TolerancesNumOfPoints { get; set; }

    /// <summary>
    /// Copied by CopyFrom but not checked by OptimizationRequired.
    /// </summary>
    public bool ShouldLoadBalance { get; set; }

    /// <summary>
    /// True as soon as any listed flag is set. GroupPathsByPen, MergeJobElements,
    /// ShouldLoadBalance, Sort.RemoveEmptyPaths and the tolerance values are not checked, so an
    /// instance with only those set returns false.
    /// </summary>
    public bool OptimizationRequired() => (Sort.ByDirection || 
                                           Sort.MinimizeJumpLength ||
                                           Sort.Segment ||
                                           Sort.SegmentByTime ||
                                           ClosePaths ||
                                           CloseGaps ||
                                           ChangeOrientation ||
                                           ReplaceByDrills||
                                           ForceZCoordinatesToZero || 
                                           RemoveDrills ||
                                           RemoveDuplicates || 
                                           RemoveStraightPoints || 
                                           ReplaceStraightCurvesByLines || 
                                           ReplaceArcsByCubicCurves || 
                                           ConcatenateStraightLines || 
                                           ConcatenateSimilarArcs || 
                                           JoinLayers || 
                                           JoinTouchingPaths);

    /// <summary>
    /// Copies every value from source and returns this, so new OptimizationSettings().CopyFrom(s)
    /// yields an independent copy. A property added to this class or its nested types must also be
    /// added here, or it keeps its old value. A null source throws NullReferenceException on the
    /// first read.
    /// </summary>
    public OptimizationSettings CopyFrom(OptimizationSettings source)
    {
      ChangeOrientation = source.ChangeOrientation;
      CloseGaps = source.CloseGaps;
      ClosePaths = source.ClosePaths;
      ConcatenateSimilarArcs = source.ConcatenateSimilarArcs;
      ConcatenateStraightLines = source.ConcatenateStraightLines;
      ForceZCoordinatesToZero = source.ForceZCoordinatesToZero;
      JoinLayers = source.JoinLayers;
      GroupPathsByPen = source.GroupPathsByPen;
      JoinTouchingPaths = source.JoinTouchingPaths;
      MergeJobElements = source.MergeJobElements;
      RemoveDrills = source.RemoveDrills;
      RemoveDuplicates = source.RemoveDuplicates;
      RemoveStraightPoints = source.RemoveStraightPoints;
      ReplaceArcsByCubicCurves = source.ReplaceArcsByCubicCurves;
      ReplaceStraightCurvesByLines = source.ReplaceStraightCurvesByLines;
      TolerancesCollinearityDistance = source.TolerancesCollinearityDistance;
      TolerancesLocation = source.TolerancesLocation;
      TolerancesNumOfPoints = source.TolerancesNumOfPoints;
      ShouldLoadBalance = source.ShouldLoadBalance;
      ReplaceByDrills = source.ReplaceByDrills;
      // Values are copied into this instance's own ReplaceByDrillSettings rather than sharing
      // source's object, so later changes to source do not carry over.
      ReplaceByDrillSettings.Spacing = source.ReplaceByDrillSettings.Spacing;
      ReplaceByDrillSettings.ForceCorners = source.ReplaceByDrillSettings.ForceCorners;
      ReplaceByDrillSettings.UsePulses = source.ReplaceByDrillSettings.UsePulses;
      ReplaceByDrillSettings.Time = source.ReplaceByDrillSettings.Time;
      ReplaceByDrillSettings.Pulses = source.ReplaceByDrillSettings.Pulses;

      // Sort has no setter and must be filled member by member.
      Sort.ByDirection = source.Sort.ByDirection;
      Sort.MaxWidth = source.Sort.MaxWidth;
      Sort.MinimizeJumpLength = source.Sort.MinimizeJumpLength;
      Sort.RemoveEmptyPaths = source.Sort.RemoveEmptyPaths;
      Sort.Segment = source.Sort.Segment;
      Sort.SegmentByTime = source.Sort.SegmentByTime;
      Sort.SegmentTimeInSeconds = source.Sort.SegmentTimeInSeconds;
      Sort.SortDirection = source.Sort.SortDirection;
      Sort.SortRange = source.Sort.SortRange;
      Sort.TolerancesSort = source.Sort.TolerancesSort;

      return this;
    }

    /// <summary>
    /// Sort options nested under the settings; their defaults come from the initializers below.
    /// </summary>
    public class SortSettings
    {
      public bool MinimizeJumpLength { get; set; }

      public bool ByDirection { get; set; }

      public double SortRange { get; set; } = 10000;

      /// <summary>
      /// Nullable: null is kept and copied as-is by CopyFrom.
      /// </summary>
      public double? SortDirection { get; set; }

      public double TolerancesSort { get; set; } = 1;

      public bool RemoveEmptyPaths { get; set; }

      public bool Segment { get; set; }

      public double MaxWidth { get; set; } = 10000;

      public bool SegmentByTime { get; set; }

      public double SegmentTimeInSeconds { get; set; } = 2;
      
    }
  }
}
