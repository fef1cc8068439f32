/*
 * Produces line hatching. CreateFillPattern builds horizontal lines one pitch apart over the
 * scaled subject bounds, with one band per thread index, and DoDoFill turns the clipped lines into
 * vector paths. For bidirectional meander profiles, DoDoFill also inserts a connecting segment
 * between consecutive lines at different heights, clipped to a padded mask so the meander stays
 * inside the shape. When cross-hatching is enabled, PostFill runs a second full pass rotated by 90
 * degrees and appends it to the same results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using OBNELIN.Shared;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
  class HatchFiller : BaseHatchFiller
  {
    protected override Paths64 CreateFillPattern( int index, Rect64 subjectBoundary )
    {
      var profile = FillingProfile;
      var offset = profile.Padding + profile.Offset + profile.OffsetDelta * SequenceIndex;
      var pitchScaled = profile.Pitch * ScaleFactor;
      var offsetScaled = offset % profile.Pitch * ScaleFactor;
      var paddingExists = Math.Abs( profile.Padding ) >= Delta;
      var rectIsInverted = profile.Invert && profile.QuietZone > Delta;
      // The first line starts one partial pitch earlier when the offset is non-zero and not a
      // multiple of the pitch, or when the rectangle is inverted and has a quiet zone.
      var startOffset = ( Math.Abs( offset ) >= Delta && Math.Abs( offset ) % profile.Pitch > Delta )
                          || rectIsInverted;
      // Adding 1.5 before the cast rounds the span-to-pitch ratio and adds one line for the far
      // edge.
      var lineCount = (long)( ( subjectBoundary.bottom - ( subjectBoundary.top - ( startOffset
                                                                                     ? pitchScaled - offsetScaled
                                                                                     : 0 ) ) )
                              / pitchScaled
                              + 1.5 );

      // Without padding or an inverted rectangle, the count is reduced, and below, the first index
      // becomes 1 instead of 0 when there is no start offset, so no line is placed on the top edge
      // itself.
      if( !paddingExists && !rectIsInverted )
      {
        --lineCount;
        if( Math.Abs( ( subjectBoundary.bottom - ( subjectBoundary.top - ( startOffset
                                                                             ? pitchScaled - offsetScaled
                                                                             : 0 ) ) )
            / pitchScaled + 1.5 - lineCount )
            < Delta )
          --lineCount;
      }

      // With padding and a start offset, the first line sits one pitch before the offset start, at
      // index −1, so the band covers the partial pitch at the top.
      long startIndex;
      if( paddingExists )
        startIndex = startOffset ? -1 : 0;
      else
        startIndex = startOffset ? 0 : 1;

      // Each thread gets lineCount / Threads lines, and the last thread also takes the remainder.
      if( Threads != 1 )
      {
        var totalLines = lineCount;
        lineCount /= Threads;
        startIndex += index * lineCount;
        if( index == Threads - 1 )
          lineCount = totalLines - ( Threads - 1 ) * lineCount;
      }

      var fillings = new Paths64();
      var y = (long)( subjectBoundary.top + offsetScaled + pitchScaled * startIndex );
      for( var i = startIndex; i < startIndex + lineCount; i++ )
      {
        // A line exactly on the bottom edge is dropped. Because y is not advanced there, every
        // remaining iteration of this band is skipped as well.
        if( y == subjectBoundary.bottom )
          continue;
        // Lines reach one unit past the left and right bounds, so clipping against the shape cuts
        // both ends.
        fillings.Add( new Path64
                      {
                        new Point64( subjectBoundary.left - 1, y ),
                        new Point64( subjectBoundary.right + 1, y )
                      } );
        y += (long)pitchScaled;
      }

      return fillings;
    }

    protected override void DoDoFill( Paths64 subject,
                                      IList<long> yIntersects,
                                      Rect64 subjectBoundary,
                                      IList<VectorGraphicPath> results )
    {
      var hatches = new List<VectorGraphicPath>();
      var vectorGraphicPaths = FromInternalPaths( subject, Transformation ).ToList();
      HatchFillingProfile profile = (HatchFillingProfile)FillingProfile;
      if( profile.Bidirectional && profile.IsMeander )
      {
        var transitionLines = new Dictionary<int, Path64>();
        var orderPaths = new Dictionary<int, Paths64>();
        // yIntersects must hold at least one entry per subject line. Each transition is keyed by
        // the index of the line it leaves and runs from that line's last point to the next line's
        // first point.
        for( var i = 1; i < subject.Count; i++ )
          if( Math.Abs( yIntersects[i] - yIntersects[i - 1] ) >= Delta )
            transitionLines.Add( i - 1, new Path64 { subject[i - 1].Last(), subject[i].First() } );
        // The mask is built from the internal paths, offset by one unit minus the padding, scaled.
        var masking = GenerateClippedMaskingSolution( InternalPaths, profile, ( -profile.Padding + 1 ) * ScaleFactor );
        // Half a scaled pitch, used when sorting the clipped transition pieces.
        var threshold = (long)( profile.Pitch / 2 * ScaleFactor );
        foreach( var transitionIndex in transitionLines.Keys )
        {
          var transitionLine = transitionLines[transitionIndex];
          var subjectClipped = new Paths64 { transitionLine };
          var path = Clip( subjectClipped, masking, true );
          var orientation = GetLineOrientation( transitionLine );
          // The clipped pieces are ordered along the transition's direction.
          var sortedPath = SortHatchLines( path, new Paths64 { transitionLine }, orientation, threshold,false ).Item1;
          orderPaths.Add( transitionIndex, sortedPath );
        }

        var keys = orderPaths.Keys.ToList();
        keys.Sort();
        var lastInserted = -1;
        foreach( var index in keys )
        {
          if( index >= lastInserted )
          {
            hatches.AddRange( lastInserted < 0
                                ? vectorGraphicPaths.Take( index + 1 )
                                : vectorGraphicPaths.Skip( lastInserted + 1 ).Take( index - lastInserted ) );
            lastInserted = index;
          }

          var orderedTransitions = orderPaths[index];
          var convertedTransitions =
            FromInternalPaths( orderedTransitions, Transformation ).ToList();
          hatches.AddRange( convertedTransitions );
        }

        // Any lines after the last transition are appended.
        if( subject.Count - 1 > lastInserted )
          hatches.AddRange( vectorGraphicPaths.Skip( lastInserted + 1 )
                                              .Take( vectorGraphicPaths.Count - 1 - lastInserted ) );
      }
      else
        hatches.AddRange( vectorGraphicPaths );

      results.AddRange( hatches );
    }

    protected override void PostFill( Paths64 subject, IList<VectorGraphicPath> results, bool shouldMultiThread )
    {
      HatchFillingProfile profile = (HatchFillingProfile)FillingProfile;
      var angleDelta = profile.AngleDelta * SequenceIndex;
      if( profile.CrossHatch )
      {
        // The second pass hatches the subject rotated by 90 degrees, with the angle reduced to
        // match, and adds to the existing results.
        var rotatedSubject = RotatePaths( subject, Math.PI / 2 );
        DoFill( rotatedSubject, profile.Angle + angleDelta - Math.PI / 2, results, shouldMultiThread );
      }
    }

    /// <summary>
    /// Returns the direction from the first to the last point as an Atan2 angle in radians.
    /// </summary>
    private double GetLineOrientation(Path64 line)
    {
      var orientation = line.Last() - line.First();
      var angle = Math.Atan2( orientation.Y, orientation.X );
      return angle;
    }
  }

  public class HatchFillingProfile : BaseHatchFillingProfile
  {
    public override Type FillerType => typeof(HatchFiller);
    public bool CrossHatch { get; set; }
    public bool IsMeander { get; set; } = false;
  }
}
