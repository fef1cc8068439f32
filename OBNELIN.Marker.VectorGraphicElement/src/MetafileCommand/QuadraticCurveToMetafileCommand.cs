/*
 * Represents a quadratic Bezier segment. Its start comes from the inherited SegmentEndPointPair,
 * and its shape is set by one control point and an end point. Property setters and the indexer
 * raise the change notification, while DoCopyFrom writes the fields directly. The curve can be
 * measured, transformed, halved, split by length, sampled into a polyline, converted to arcs
 * through that polyline, or raised to one cubic segment. Sampling, splitting and measuring read
 * the start from SegmentEndPointPair, so that pair must be set before those calls give meaningful
 * points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.GUI;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

public class QuadraticCurveToMetafileCommand : BaseMetafileCommand
{
    #region Private Variables

    /// <summary>
    /// Single control point that bends the curve toward it. Unless it lies on the chord, the curve
    /// does not pass through it.
    /// </summary>
    private dvec3 _controlPoint;

    private dvec3 _endPoint;

    #endregion

    #region Public Properties

    /// <summary>
    /// Each assignment raises the change notification, so edits touching several points, such as
    /// DoTransform or SetZCoordsToZero, raise it once per property.
    /// </summary>
    public dvec3 ControlPoint
    {
        get => _controlPoint;
        set
        {
            _controlPoint = value;
            InvokeCommandChanged();
        }
    }

    public dvec3 EndPoint
    {
        get => _endPoint;
        set
        {
            _endPoint = value;
            InvokeCommandChanged();
        }
    }

    public override int PointCount => 2;

    /// <summary>
    /// Index 0 is the control point and index 1 the end point, the same order GenerateCommandPoints
    /// returns.
    /// </summary>
    public override dvec3 this[int index]
    {
        get
        {
            if (index >= PointCount || index < 0)
                throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");
            return index switch
            {
                0 => ControlPoint,
                _ => EndPoint
            };
        }
        set
        {
            if (index >= PointCount)
                throw new IndexOutOfRangeException($"Index {index} is larger than the maximum of {PointCount}.");

            switch (index)
            {
                case 0:
                    ControlPoint = value;
                    break;
                default:
                    EndPoint = value;
                    break;
            }
        }

    }

    #endregion

    #region IMetafileCommand

    /// <summary>
    /// Returns a new list, so callers can change it without touching the command.
    /// </summary>
    public override IList<dvec3> GenerateCommandPoints()
    {
        return new List<dvec3> { ControlPoint, EndPoint };
    }

    #endregion


    #region BaseMetafileCommand Overrides

    protected override void DoCopyFrom(BaseMetafileCommand source)
    {
        // The cast throws InvalidCastException for any other command type. Fields are assigned
        // directly, so no change notification is raised here.
        var qct = (QuadraticCurveToMetafileCommand)source;
        _controlPoint = qct.ControlPoint;
        _endPoint = qct.EndPoint;
    }

    /// <summary>
    /// id and dirtyStatusMask are not read. The view is filled with the current points, and
    /// ShowUICallback reads them back.
    /// </summary>
    public override BaseMetafileCommandView ShowUI(string id, PropertyMask dirtyStatusMask)
    {
        var view = new QuadraticCurveView
        {
            EndPoint = EndPoint,
            ControlPoint = ControlPoint
        };
        return view;
    }

    public override void ShowUICallback(BaseMetafileCommandView settingsView)
    {
        // Views of any other type are ignored, leaving the command unchanged.
        if ((settingsView is QuadraticCurveView view) == false)
            return;

        EndPoint = view.EndPoint;
        ControlPoint = view.ControlPoint;
    }

    public override double? Length => BezierArithmetic.GetLength(this);

    public override string Label => GUIResources.QuadraticCurve;

    /// <summary>
    /// Prints the end point before the control point, using invariant-culture numbers so the text
    /// does not depend on the machine's locale.
    /// </summary>
    public override string ToString() => $"QuadraticCurveTo" +
                                         $"[ " + EndPoint.ToString(" ", CultureInfo.InvariantCulture) + ", " +
                                         ControlPoint.ToString(" ", CultureInfo.InvariantCulture) + " ]";

    /// <summary>
    /// Both points go through the same matrix and are written through their setters, so each raises
    /// a change notification.
    /// </summary>
    protected override void DoTransform(dmat4 transformation)
    {
        dvec3 Point(dvec3 point)
        {
            return Utils.TransformPoint(point, transformation, true);
        }

        ControlPoint = Point(ControlPoint);
        EndPoint = Point(EndPoint);
    }

    protected override void DoInvert()
    {
        EndPoint = SegmentEndPointPair.Item1;
    }

    /// <summary>
    /// Builds a temporary command from the transformed start, control and end points and measures
    /// it, leaving this command untouched. Measuring the transformed curve is needed because
    /// non-uniform scaling changes a curve's length unevenly along it.
    /// </summary>
    public override double? GetTransformedLength(dmat4 transformation)
    {
        dvec3 startPoint = Utils.TransformPoint(SegmentEndPointPair.Item1, transformation, false);
        dvec3 controlPoint = Utils.TransformPoint(ControlPoint, transformation, false);
        dvec3 endPoint = Utils.TransformPoint(EndPoint, transformation, false);
        var quadratic = new QuadraticCurveToMetafileCommand
        {
            SegmentEndPointPair = (startPoint, endPoint),
            EndPoint = endPoint,
            ControlPoint = controlPoint,
        };
        return BezierArithmetic.GetLength(quadratic);
    }

    protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
    {
        // Don't change the end point of a curve.
        return EndPoint;
    }

    /// <summary>
    /// Compares start, control and end points through AreVecsEqual with tolerance argument d. The
    /// stored segment end is not compared on its own.
    /// </summary>
    public override bool IsEqual(object obj, double d = 500)
    {
        if (obj is not QuadraticCurveToMetafileCommand q) return false;

        var equal = true;
        equal = equal && AreVecsEqual(SegmentEndPointPair.Item1, q.SegmentEndPointPair.Item1, d);
        equal = equal && (AreVecsEqual(_controlPoint, q._controlPoint, d));
        equal = equal && (AreVecsEqual(_endPoint, q._endPoint, d));
        return equal;
    }

    /// <summary>
    /// Tests start, segment end and control point against delta. A control point lying on the chord
    /// makes the curve a straight line.
    /// </summary>
    internal bool CheckOnLinearityWithDistance(double delta)
    {
        return Utils.CheckThreePointsOnLinearityWithDistance(SegmentEndPointPair.Item1, SegmentEndPointPair.Item2,
            ControlPoint, delta);
    }

    public override PolyLineMetafileCommand CreatePolyline(int numOfPoints = 500, double delta = 100)
    {
        var polyline =
            (PolyLineMetafileCommand)MetafileCommandFactory.Invoke(typeof(PolyLineMetafileCommand));

        // A sample count of zero falls back to 10 samples.
        if (numOfPoints == 0)
            numOfPoints = 10;

        polyline.SegmentEndPointPair = SegmentEndPointPair;
        // Samples t = i / numOfPoints for i from 1 to numOfPoints, so t = 0 is skipped and t = 1
        // is included. For example, 4 samples add t = 0.25, 0.5, 0.75 and 1. The start point is
        // covered by the SegmentEndPointPair copied onto the polyline first.
        for (var i = 1; i < numOfPoints + 1; i++)
        {
            var t1 = (double)i / (numOfPoints + 0);
            polyline.AddPoint(CalcPoint(t1));
        }

        // Thins runs of nearly collinear samples, using delta as the threshold.
        polyline.RemoveStraightPoints(delta);
        return polyline;
    }

    /// <summary>
    /// Evaluates B(t) = (1 - t)^2 P0 + 2t(1 - t) C + t^2 P2, with P0 and P2 taken from
    /// SegmentEndPointPair. For example, t = 0.5 gives 0.25 P0 + 0.5 C + 0.25 P2.
    /// </summary>
    private dvec3 CalcPoint(double t1)
    {
        double t0 = 1 - t1;

        double term1 = Math.Pow(t0, 2d);
        double term2 = Math.Pow(t1, 2d);

        dvec3 pStart = SegmentEndPointPair.Item1;
        dvec3 cP = ControlPoint;
        dvec3 pEnd = SegmentEndPointPair.Item2;
        var point = term1 * pStart + 2 * t1 * t0 * cP + term2 * pEnd;

        return point;
    }

    public override ArcToMetafileCommand CreateArc(int startIdx = -1, int numOfPoints = 0, double delta = 100)
    {
        // Convert the quadratic command into connected circle segments.
        PolyLineMetafileCommand polyline = CreatePolyline(numOfPoints, delta);
        // The arc fitting is done by the polyline's own conversion, called with the fixed
        // arguments -1 and 0.
        ArcToMetafileCommand arcWrapper = polyline.CreateArc(-1, 0);
        return arcWrapper;
    }

    /// <summary>
    /// Converts a quadratic Bezier curve to a Cubic Bezier curve.
    /// </summary>
    /// <returns>A list of cubic Bezier segments.</returns>
    public override List<CubicCurveToMetafileCommand> CreateCubicCurves()
    {
        var cubic = (CubicCurveToMetafileCommand)MetafileCommandFactory.Invoke(typeof(CubicCurveToMetafileCommand));
        var retList = new List<CubicCurveToMetafileCommand>();

        // This command is a flat element and can be represented by a cubic command.
        cubic.SegmentEndPointPair = SegmentEndPointPair;
        // Degree elevation places each cubic control point two thirds of the way from its end
        // toward the quadratic control point, which traces exactly the same curve. For example,
        // start (0,0), control (3,3) and end (6,0) give (2,2) and (4,2).
        cubic.FirstControlPoint =
            SegmentEndPointPair.Item1 + (2 * (ControlPoint - SegmentEndPointPair.Item1) / 3);
        cubic.SecondControlPoint =
            SegmentEndPointPair.Item2 + (2 * (ControlPoint - SegmentEndPointPair.Item2) / 3);
        cubic.EndPoint = EndPoint;
        retList.Add(cubic);

        return retList;
    }

    /// <summary>
    /// Sets the Z values of all defining points to zero.
    /// </summary>
    public override void SetZCoordsToZero()
    {
        // dvec3 is a struct, so the points are zeroed in local copies and then written back
        // through the setters. The chained assignment sets all three z values to 0.
        var startPoint = SegmentEndPointPair.Item1;
        var endPoint = SegmentEndPointPair.Item2;
        var controlPoint = ControlPoint;
        controlPoint.z = endPoint.z = startPoint.z = 0;

        ControlPoint = controlPoint;
        SegmentEndPointPair = (startPoint, endPoint);
        EndPoint = endPoint;
    }

    /// <summary>
    /// Splits at t = 0.5 by de Casteljau's method. The midpoints of start–control and control–end
    /// become the new control points, and their midpoint, which lies on the curve, is the shared
    /// joint. For example, start (0,0), control (2,4) and end (4,0) give controls (1,2) and (3,2)
    /// and joint (2,2).
    /// </summary>
    public override List<BaseMetafileCommand> SplitIntoTwo()
    {
        var retVal = new List<BaseMetafileCommand>();
        var firstCommand =
            (QuadraticCurveToMetafileCommand)MetafileCommandFactory.Invoke(typeof(QuadraticCurveToMetafileCommand));
        var secondCommand =
            (QuadraticCurveToMetafileCommand)MetafileCommandFactory.Invoke(typeof(QuadraticCurveToMetafileCommand));
        dvec3 start = SegmentEndPointPair.Item1, across = ControlPoint, end = EndPoint;
        var newControlPoint1 = (start + across) / 2;
        var newControlPoint2 = (across + end) / 2;
        var newEndPoint = (newControlPoint1 + newControlPoint2) / 2;

        firstCommand.SegmentEndPointPair = (start, newEndPoint);
        firstCommand.ControlPoint = newControlPoint1;
        firstCommand.EndPoint = newEndPoint;

        secondCommand.SegmentEndPointPair = (newEndPoint, end);
        secondCommand.ControlPoint = newControlPoint2;
        secondCommand.EndPoint = end;

        retVal.Add(firstCommand);
        retVal.Add(secondCommand);
        return retVal;
    }

    protected override (BaseMetafileCommand leftPart, BaseMetafileCommand rightPart) DoSplitByLength(double length, dmat4 transformation)
    {
        // BezierArithmetic returns both halves through out parameters.
        BezierArithmetic.SplitMetafileCommandByLength(length, this, transformation, 1.0, out BaseMetafileCommand firstCommand, out BaseMetafileCommand secondCommand);

        return (firstCommand, secondCommand);
    }

    #endregion
}
