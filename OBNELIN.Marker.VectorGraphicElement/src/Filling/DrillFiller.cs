/*
 * Generates drill (dot) fills. CreateFillPattern lays horizontal scan rows over the scaled subject
 * bounds, splitting them into one band per thread index. DoDoFill walks each clipped row, snaps
 * dot positions to a pitch grid anchored on a rotated reference line, and emits one laser-on path
 * per dot, mapped back through the inverse transformation. Both methods derive the same offset
 * from Padding, Offset and OffsetDelta times SequenceIndex, which keeps the rows and the dot
 * spacing aligned. PostFill adds nothing.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
  class DrillFiller : BaseHatchFiller
  {
    protected override Paths64 CreateFillPattern( int index, Rect64 subjectBoundary )
    {
      DrillFillingProfile profile      = (DrillFillingProfile)FillingProfile;
      var                 offset       = profile.Padding + profile.Offset + profile.OffsetDelta * SequenceIndex;
      var                 pitchScaled  = profile.Pitch * ScaleFactor;
      var                 offsetScaled = offset % profile.Pitch * ScaleFactor;
      // For each axis, the grid starts one partial pitch earlier when the offset is non-zero and
      // not a whole multiple of the pitch, or when the rectangle is inverted and has a quiet zone.
      var rectIsInverted = profile.Invert && profile.QuietZone > Delta;
      var startOffset = new bvec2( ( Math.Abs( offset ) >= Delta && Math.Abs( offset ) % profile.Pitch.x > Delta ) ||
                                   rectIsInverted,
                                   ( Math.Abs( offset ) >= Delta && Math.Abs( offset ) % profile.Pitch.y > Delta ) ||
                                   rectIsInverted );
      // Adding 1.5 before the truncating cast rounds the span-to-pitch ratio to the nearest whole
      // number and adds one row for the far edge. For top 0, bottom 10000, pitch 1000, scale 1 and
      // no start offset, 11.5 gives 11 rows. Only the y count is used below.
      var f      = new dvec2( ( subjectBoundary.right - ( subjectBoundary.left - ( startOffset.x ? pitchScaled.x - offsetScaled.x : 0 ) ) ) / pitchScaled.x + 1.5,
                              ( subjectBoundary.bottom - ( subjectBoundary.top - ( startOffset.y ? pitchScaled.y - offsetScaled.y : 0 ) ) ) / pitchScaled.y + 1.5 );
      var gridPoints = (lvec2)f;
      var startIndex = lvec2.Zero;
      var totalRows  = gridPoints.y;

      // Each thread gets totalRows / Threads rows, and the last thread also takes the remainder,
      // so 11 rows over 2 threads gives 5 and 6.
      if( Threads != 1 )
      {
        gridPoints.y /= Threads;
        startIndex.y += index * gridPoints.y;
        if( index == Threads - 1 )
          gridPoints.y = totalRows - ( Threads - 1 ) * gridPoints.y;
      }

      var fillings = new Paths64();
      var y = (long)( subjectBoundary.top + offsetScaled.y + pitchScaled.y * startIndex.y );
      for( var row = startIndex.y; row < startIndex.y + gridPoints.y; row++ )
      {
        // The very first row and the last row of the last band are nudged one unit inward, off the
        // boundary edges.
        var shift = ( index == 0 && row == 0 )
                      ? 1
                      : ( index == Threads - 1 && row == startIndex.y + gridPoints.y - 1 ) ? -1 : 0;
        fillings.Add( new Path64
                      {
                        new Point64( subjectBoundary.left + offsetScaled.x, y + shift ),
                        new Point64( subjectBoundary.right - offsetScaled.x, y + shift )
                      } );
        // y advances by the truncated scaled pitch, so rounding error can build up over many rows.
        y += (long)pitchScaled.y;
      }
      return fillings;
    }

    protected override void DoDoFill( Paths64 subject,
                                      IList<long> yIntersects,
                                      Rect64 subjectBoundary,
                                      IList<VectorGraphicPath> results )
    {
      DrillFillingProfile profile = (DrillFillingProfile)FillingProfile;
      var inverseTransformation = Transformation.Inverse;
      var offset         = profile.Padding + profile.Offset + profile.OffsetDelta * SequenceIndex;
      var offsetScaled   = ( offset % profile.Pitch ) * ScaleFactor;
      var angleDelta     = profile.AngleDelta * SequenceIndex;
      var rotationAngle  = profile.Angle + angleDelta;
      // The reference line runs through the offset bottom-left corner, along the unit Y axis
      // rotated by the profile angle. Dots on every row are anchored where this line crosses the
      // row.
      var lineStart      = new dvec2( subjectBoundary.left, subjectBoundary.bottom ) + offsetScaled;
      var lineEnd        = lineStart + dvec2.UnitY.Rotated( rotationAngle );
      // Any paths already in results are discarded before the dots are added.
      results.Clear();
      var pitchX = ( profile.Pitch * ScaleFactor ).x;

      foreach( var line in subject )
      {
        var startPoint = new dvec2( line[0].X, line[0].Y );
        var endPoint   = new dvec2( line[1].X, line[1].Y );
        var builder    = ( endPoint - startPoint ).Normalized;
        var interSect  = Utils.GetIntersection( lineStart, lineEnd, startPoint, endPoint, false );
        var delta      = builder * pitchX;
        // Moves the start forward to the next pitch multiple from the anchor. A start 2300 past
        // the anchor with pitch 1000 gives 2300 % 1000 = 300 and an offset of 700. At −2300, C#'s
        // signed remainder gives 1300, which exceeds the pitch and is cut to 300. A missing
        // intersection falls back to the zero vector as the anchor, and a zero component of delta
        // gives NaN, which is reset to 0.
        var pOffset    = delta - ( ( startPoint - interSect.GetValueOrDefault() ) % delta );
        if( double.IsNaN( pOffset.x ) )
          pOffset.x = 0;
        if( double.IsNaN( pOffset.y ) )
          pOffset.y = 0;
        if( pOffset.Length > pitchX )
          pOffset -= delta;

        startPoint += pOffset;
        // Rows whose snapped start lies past their end hold no dot and are skipped.
        if( ( ( endPoint - startPoint ) / builder ).x < 0 )
          continue;

        // A remaining row length of 4500 with pitch 1000 gives floor(4.5) + 1 = 5 dots.
        var numLines = (int)Math.Floor( ( endPoint - startPoint ).Length / pitchX ) + 1;
        for( double i = 0; i < numLines; i++ )
        {
          var result = PathFactory( false );
          var position = startPoint + i * builder * pitchX;
          // Each dot is divided back out of the scaled integer space before the inverse
          // transformation is applied.
          result.Location = ( inverseTransformation * new dvec4( position / ScaleFactor, 0, 0 ) ).xyz;
          result.LaserOn( profile.Pulses, profile.Time, profile.LaserOnMode );
          results.Add( result );
        }
      }
    }

    protected override void PostFill( Paths64 subject, IList<VectorGraphicPath> results, bool shouldMultiThread )
    {
      return;
    }
  }

  public class DrillFillingProfile : BaseHatchFillingProfile
  {
    public override Type FillerType => typeof(DrillFiller);
    /// <summary>
    /// Defaults are a pitch of 1000 on both axes, one pulse and a time of 100.
    /// </summary>
    public dvec2 Pitch { get; set; } = new dvec2( 1000.0 );
    public LaserOnMode LaserOnMode { get; set; }
    public int Pulses { get; set; } = 1;
    public double Time { get; set; } = 100;
  }
}
