using GlmSharp;
using System;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement
{
  /// <summary>
  /// Collections of commands to create and work with Ellipses.
  /// </summary>
  public class EllipseArithmetic
  {
    /// <summary>
    /// Tolerance below which the quadratic coefficient in CalcScaledAxesRatio is treated as zero.
    /// </summary>
    private static readonly double _delta = 5e-08;
    /// <summary>
    /// Gets the end point on the ellipse with a specified evaluation angle.
    /// </summary>
    /// <param name="evaluationAngle">The evaluation angle.</param>
    /// <param name="command">The metafile ellipse object.</param>
    /// <returns>Endpoint of the ellipse.</returns>
    public static dvec3 GetPoint(
      double evaluationAngle,
      EllipseToMetafileCommand command
      )
    {
      // The segment start point fixes the ellipse's size and supplies the z of the result.
      return EllipseArithmetic.GetPoint(evaluationAngle, command.OrientationAngle, command.AxesRatio, command.CenterPoint, command.SegmentEndPointPair.Item1);
    }

    /// <summary>
    /// Gets the end point on the ellipse with a specified evaluation angle.
    /// </summary>
    /// <param name="evaluationAngle">The evaluation angle.</param>
    /// <param name="orientationAngle">The angle for orientation.</param>
    /// <param name="ratio">The axis ratio r = b / a.</param>
    /// <param name="center">The center point.</param>
    /// <param name="start">The start point.</param>
    public static dvec3 GetPoint(double evaluationAngle, double orientationAngle, double ratio, dvec3 center, dvec3 start)
    {
      double a, m, n;
      // parameter form conversion
      Ellipse3D.ConvertParameters2D(start, center, orientationAngle, ratio,
        out a, out m, out n);

      // The first axis comes from the parameter conversion and the second is derived as a * ratio.
      return GetPoint(evaluationAngle, orientationAngle, a, a * ratio, center, start);
    }

    /// <summary>
    /// Gets the point.
    /// </summary>
    /// <param name="evaluationAngle">The evaluation angle.</param>
    /// <param name="orientationAngle">The angle for orientation.</param>
    /// <param name="m">first axis.</param>
    /// <param name="n">second axis.</param>
    /// <param name="center">The center point.</param>
    /// <param name="start">The start point.</param>
    public static dvec3 GetPoint(double evaluationAngle, double orientationAngle, double m, double n, dvec3 center, dvec3 start)
    {
      double cosEvalAngle = Math.Cos(evaluationAngle),
             sinEvalAngle = Math.Sin(evaluationAngle),
             cosOrientAngle = Math.Cos(orientationAngle),
             sinOrientAngle = Math.Sin(orientationAngle);

      // Rotates the parametric point (m cos t, n sin t) by the orientation and then offsets it by
      // the center. For example, orientation 0, m = 2, n = 1 and t = PI/2 give center + (0, 1).
      double x = center.x + m * cosEvalAngle * cosOrientAngle - n * sinEvalAngle * sinOrientAngle,
             y = center.y + m * cosEvalAngle * sinOrientAngle + n * sinEvalAngle * cosOrientAngle;

      // The ellipse lies in a plane parallel to XY, so z is taken from the start point.
      return new dvec3(x, y, start.z);
    }

    /// <summary>
    /// Split the specified ellipse in two degenerated ones at a given half opening angle.
    /// </summary>
    /// <param name="splitAngle">The split angle.</param>
    /// <param name="command">The input ellipse.</param>
    /// <param name="splitEllipse0">The first output ellipse.</param>
    /// <param name="splitEllipse1">The Second output ellipse.</param>
    public static void SplitMetafileCommand(double splitAngle, EllipseToMetafileCommand command,
      out EllipseToMetafileCommand splitEllipse0, out EllipseToMetafileCommand splitEllipse1)
    {
      if (command.SegmentEndPointPair.Item1 == dvec3.NaN) throw new Exception("Start point of the command to split must be set.");
      // Create two ellipses from the input one. splitAngle lays between his two sweep angles.

      splitEllipse0 = new EllipseToMetafileCommand
      {
        AxesRatio = command.AxesRatio,
        CenterPoint = command.CenterPoint,
        OrientationAngle = command.OrientationAngle,
        SweepAngle = splitAngle,
      };
      // The first part ends where the start point lands after rotating by splitAngle, and that
      // point becomes the shared border.
      var borderEnd = GetEllipseArcEndPoint(splitEllipse0, command.SegmentEndPointPair.Item1);
      splitEllipse0.SegmentEndPointPair = (command.SegmentEndPointPair.Item1, borderEnd);

      // The second sweep is the remainder, so the two sweeps add up to the original one and both
      // parts meet at borderEnd.
      splitEllipse1 = new EllipseToMetafileCommand
      {
        AxesRatio = command.AxesRatio,
        CenterPoint = command.CenterPoint,
        OrientationAngle = command.OrientationAngle,
        SweepAngle = command.SweepAngle - splitAngle,
        SegmentEndPointPair = (borderEnd, command.SegmentEndPointPair.Item2)
      };
    }

    /// <summary>
    /// Split the specified transformed ellipse in two degenerated ones at a given half opening angle.
    /// </summary>
    /// <param name="length">The previous size.</param>
    /// <param name="command">The ellipse command to split.</param>
    /// <param name="transformation">The transformation matrix.</param>
    /// <param name="delta">The precision delta.</param>
    /// <param name="splitEllipse0">The first output ellipse.</param>
    /// <param name="splitEllipse1">The Second output ellipse.</param>
    public static void SplitMetafileCommandByLength(double length, EllipseToMetafileCommand command,
      dmat4 transformation, double delta, out EllipseToMetafileCommand splitEllipse0, out EllipseToMetafileCommand splitEllipse1)
    {
      // Transform ellipse
      EllipseToMetafileCommand commandTransformed = TransformEllipseToMetafileCommand(command, transformation);
      // Angle at the given length of the transformed ellipse
      var angle = GetAngleFromLength(length, commandTransformed, delta);
      // The split is done in transformed space because the length is measured there.
      SplitMetafileCommand(angle, commandTransformed, out splitEllipse0, out splitEllipse1);
      // Shape parameters go back to the untransformed values, so only the points still need
      // converting back.
      splitEllipse0.AxesRatio = splitEllipse1.AxesRatio = command.AxesRatio;
      splitEllipse0.CenterPoint = splitEllipse1.CenterPoint = command.CenterPoint;
      splitEllipse0.OrientationAngle = splitEllipse1.OrientationAngle = command.OrientationAngle;
      // transform the end point back only for the first ellipse
      var ell0_BorderEnd = Utils.TransformPoint(splitEllipse0.SegmentEndPointPair.Item2, transformation.Inverse);
      // The border is mapped back with the inverse matrix so both halves meet at the same point in
      // the original coordinates. The outer endpoints are taken unchanged from the input command.
      splitEllipse0.SegmentEndPointPair = (command.SegmentEndPointPair.Item1, ell0_BorderEnd);
      splitEllipse1.SegmentEndPointPair = (ell0_BorderEnd, command.SegmentEndPointPair.Item2);
    }

    /// <summary>
    /// Calculates the sweep angle for a given length.
    /// </summary>
    /// <param name="length">The scalar length to be evaluated.</param>
    /// <param name="command">The specified ellipse.</param>
    /// <param name="delta">The precision.</param>
    public static double GetAngleFromLength(double length, EllipseToMetafileCommand command, double delta)
    {
      // Angle(s) to modulo, sign for direction
      var fullSweepAngle = 2 * Math.PI * Math.Sign(command.SweepAngle);
      // parameter form conversion
      double a, b, m;
      // Only the two axes are used here. The start parameter is ignored.
      Ellipse3D.ConvertParameters2D(command.SegmentEndPointPair.Item1, command.CenterPoint,
        command.OrientationAngle, command.AxesRatio, out a, out b, out m);
      var n = b;
      // Reducing the length modulo the perimeter keeps the target within one revolution.
      double fullPerimeter = command.CalculatePerimeter(a, n);
      // Mod this perimeter
      length %= fullPerimeter;

      // Calculating with a growing precision
      var angle = 0.5;
      // Bisection on the fraction of a full turn. It starts at 1/2 and moves by 1/4, 1/8, 1/16 and
      // so on, because pw is incremented before each power is taken. The loop ends once the
      // measured length is within delta of the target, or once the step can no longer move the angle.
      var pw = 1;
      const int s = 100;
      for (; ; )
      {
        // Each trial measures the arc with 100 chords.
        var currentLength = GetLengthAt(angle * fullSweepAngle, command, s);

        if (Math.Abs(length - currentLength) <= delta)
          break;
        var exp = Math.Pow(2, -++pw);
        if (angle + exp == angle)
          break;
        if (currentLength > length)
          angle -= exp;
        else
          angle += exp;
      }
      // The fraction is multiplied by a signed full turn, so a negative sweep yields a negative
      // angle.
      return angle * fullSweepAngle;
    }


    /// <summary>
    /// A non-uniform scale changes the axis ratio and orientation. The rotation of the matrix is
    /// added to the orientation, while the sweep angle is kept.
    /// </summary>
    public static EllipseToMetafileCommand TransformEllipseToMetafileCommand(
      EllipseToMetafileCommand command, dmat4 transformation, bool useOffset = false)
    {
      // Calculate rotation within the current transformation
      dvec2 scale;
      double rotation;
      Utils.GetScaleAbsRotation(transformation, out scale, out rotation);
      // Calculate scaled phi and axis ratio

      var axisRatio = CalcScaledAxesRatio(command.SegmentEndPointPair.Item1, command.CenterPoint,
        command.OrientationAngle, command.AxesRatio, scale, out double orientationAngle, out _, out _);

      // Set new points for ellipse and add it to List of points
      var newCommand = new EllipseToMetafileCommand
      {
        AxesRatio = axisRatio,
        CenterPoint = Utils.TransformPoint(command.CenterPoint, transformation, useOffset),
        OrientationAngle = orientationAngle + rotation,
        SegmentEndPointPair = (
            Utils.TransformPoint(command.SegmentEndPointPair.Item1, transformation, useOffset),
            Utils.TransformPoint(command.SegmentEndPointPair.Item2, transformation, useOffset)),
        SweepAngle = command.SweepAngle
      };

      return newCommand;
    }

    ///<summary>
    /// Calculates an approximate length of the ellipse by subdividing a line
    ///</summary>
    /// <param name="command">The command is the segment of the ellipse</param>
    /// <param name="segments">The segments is the number of subdivisions, but default value is 20 like one ellipse of 20 lins with the same length</param>
    public static double GetLength(EllipseToMetafileCommand command, int segments = 20) => GetLengthAt(command.SweepAngle, command, segments);

    /// <summary>
    /// z is the sweep to measure. The result is the length of a chord polyline, so it stays at or
    /// below the true arc length. For example, z = PI with 20 segments advances the parameter by
    /// PI/20 per chord.
    /// </summary>
    public static double GetLengthAt(double z, EllipseToMetafileCommand command, int segments = 20)
    {
      if (command.SegmentEndPointPair.Item1 == dvec3.NaN) throw new Exception("Start point of the command must be set.");

      double a = z / segments;

      // parameter form conversion
      double a0, a1, evalAngle;
      // evalAngle is the start point's parameter. It is negated below so the first chord begins at
      // the start point.
      Ellipse3D.ConvertParameters2D(command.SegmentEndPointPair.Item1, command.CenterPoint,
        command.OrientationAngle, command.AxesRatio, out a0, out a1, out evalAngle);
      double m = a0, n = a1;

      // ---------------------------
      // fuer jeden abzuarbeitenden Parameter berechnen 
      // ---------------------------
      dvec3 prevpos = command.SegmentEndPointPair.Item1;
      double result = 0;
      // Each chord runs from the previous point to the next, and their lengths are summed.
      for (int k = 1; k <= segments; k++)
      {
        // compute the new ellipse arc's endpoint
        var tmppos = GetPoint(-evalAngle + k * a, command.OrientationAngle, m, n, command.CenterPoint, command.SegmentEndPointPair.Item1);
        // increase; add the measured distance to the sum
        result += (tmppos - prevpos).Length;

        prevpos = tmppos;
      }
      return result;
    }

    /// <summary>
    /// Scales the start point and center per axis, with z dropped to 0, and evaluates the end of
    /// the sweep on the scaled ellipse. The scaled axes and orientation are returned as well.
    /// </summary>
    public static dvec3 CalcScaledEllipsesEndpoint(dvec3 startPoint, dvec3 centerPoint,
        double orentationAngle, double sweepAngle, double ratio, dvec2 scale,
        out double aScaled, out double bScaled, out double phiScaled)
    {
      dvec3 scaledEndPoint;
      // apply stretching to the ellipse by scaling the starting point and the centre
      var scaledStartPoint = new dvec3(startPoint.x * scale.x, startPoint.y * scale.y, 0);
      var scaledCenterPoint = new dvec3(centerPoint.x * scale.x, centerPoint.y * scale.y, 0);

      var axisRatio = CalcScaledAxesRatio(startPoint, centerPoint, orentationAngle, ratio, scale,
          out double orientationAngle, out _, out _);

      Ellipse3D.ConvertParameters2D(scaledStartPoint, scaledCenterPoint, orientationAngle, axisRatio, out var a, out var b, out double evaluationAngle);
      scaledEndPoint = Utils.EvaluateEllipse2D(scaledCenterPoint, a, b, orientationAngle, -evaluationAngle + sweepAngle);

      aScaled = a;
      bScaled = b;
      phiScaled = orientationAngle;
      return scaledEndPoint;
    }

    /// <summary>
    /// Finds the parameters whose images become the principal axes after per-axis scaling, by
    /// solving the quadratic A u^2 + B u + C = 0 in u = tan t. Since C = -A, the roots have a
    /// product of -1.
    /// </summary>
    public static double CalcScaledAxesRatio(dvec3 start, dvec3 center, double phi,
      double oldRatio, dvec2 scl, out double newPhi, out double newA, out double newB)
    {
      if (start == dvec3.NaN)
      {
        newPhi = phi;
        newA = 1.0;
        newB = 1.0;
        return oldRatio;
      }

      // apply stretching to the ellipse by rotating the axis
      var cosPhi = Math.Cos(phi);
      var sinPhi = Math.Sin(phi);

      var scale = new dvec3(scl.x, scl.y, 0);

      // parameter form conversion
      double a, b;
      Ellipse3D.ConvertParameters2D(start, center, phi, oldRatio, out a, out b, out _);
      var a0 = a;
      var b0 = b;

      // Ratio of the two converted axes, as used by the coefficients below.
      var aOverB = a0 / b0;
      var s = scale.x / scale.y;
      var A = aOverB * cosPhi * sinPhi * (1 - s * s);
      var B = s * s * aOverB * aOverB * cosPhi * cosPhi + aOverB * aOverB * sinPhi * sinPhi - s * s * sinPhi * sinPhi - cosPhi * cosPhi;
      var C = -A;

      // With A near zero the roots become tan t = 0 and tan t = infinity, which gives t = 0 and
      // PI/2, that is, the unscaled axis directions.
      var aEllipseX1 = Math.Abs(A) < _delta ? 0 :
        1 / (2 * A) * (-B + Math.Sqrt(B * B - 4 * A * C));
      var aEllipseX2 = Math.Abs(A) < _delta ? double.MaxValue :
        1 / (2 * A) * (-B - Math.Sqrt(B * B - 4 * A * C));

      var angleA = Math.Atan(aEllipseX1);
      var angleB = Math.Atan(aEllipseX2);

      var scaledAxisA = Utils.EvaluateEllipse2D(new dvec3(0, 0, 0), a0, b0, phi, angleA) * scale;
      var scaledAxisB = Utils.EvaluateEllipse2D(new dvec3(0, 0, 0), a0, b0, phi, angleB) * scale;

      // Set new axes and scaled phi
      newA = scaledAxisA.Length;
      newB = scaledAxisB.Length;
      // The ratio is B over A of the mapped axes and may exceed 1 when the second mapped axis is
      // longer.
      double axisRatio = newB / newA;
      // The new orientation follows the direction of the first root's mapped point.
      newPhi = Math.Atan2(scaledAxisA.y, scaledAxisA.x);
      return axisRatio;
    }

    public static dvec3 GetEllipseArcEndPoint(EllipseToMetafileCommand ellipseToMetafileCommand, dvec3 lastSegmentEndPoint)
    {
      return GetEllipseArcEndPoint(ellipseToMetafileCommand.SweepAngle, ellipseToMetafileCommand.OrientationAngle,
        ellipseToMetafileCommand.AxesRatio, ellipseToMetafileCommand.CenterPoint, lastSegmentEndPoint);
    }

    public static dvec3 GetEllipseArcEndPoint(double evaluationAngle, double orientationAngle, double ratio, dvec3 center, dvec3 start)
    {
      // Moves the start into the ellipse frame: it is translated to the center, unrotated, and y
      // is divided by the ratio so the ellipse becomes a circle. There a sweep is a plain
      // rotation.
      var srcPntRel = (dmat4.RotateZ(-orientationAngle) * new dvec4(start.xy - center.xy, 1)).xy;
      var srcPntSclRel = srcPntRel / new dvec2(1, ratio);
      var phiSrc = Math.Atan2(srcPntSclRel.y, srcPntSclRel.x);

      var phiDst = phiSrc + evaluationAngle;

      // Rotates on that circle, keeping its radius, and then stretches y back by the ratio.
      var dstPntSclRel = new dvec2(
        srcPntSclRel.Length * Math.Cos(phiDst),
        srcPntSclRel.Length * ratio * Math.Sin(phiDst));
      // Rotates back and adds the center. The start's z is kept.
      var res = (dmat4.RotateZ(orientationAngle) * new dvec4(dstPntSclRel, start.z, 1)).xyz + new dvec3(center.xy, 0);

      return res;
    }

  }
}
