/*
 * Represents a circular arc segment defined by a center point and a signed sweep angle in radians.
 * Its start comes from the base class's SegmentEndPointPair, and its end is found by rotating that
 * start about the center in the xy plane. Setting Angle, CenterPoint or IsHelix raises
 * CommandChanged through the base, except while the base's Transform or Invert suspends it. The
 * arc converts itself into an ellipse, a polyline, cubic or quadratic pieces, or split parts, all
 * built through the injected MetafileCommandFactory; multi-piece results are chained by calling
 * UpdateEndPoint with the previous piece's end. The Bezier conversions temporarily overwrite this
 * command's own Angle and end point and restore them afterwards, while ShowUI and ShowUICallback
 * exchange values with an ArcView, using a PropertyMask to track differing or edited values.
 */
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    public class ArcToMetafileCommand : BaseMetafileCommand
    {
        /// <summary>
        /// Sweep in radians; its sign sets the turning direction, and DoInvert and mirroring
        /// transforms negate it.
        /// </summary>
        private double _angle = 0;
        private GlmSharp.dvec3 _centerPoint = GlmSharp.dvec3.Zero;
        /// <summary>
        /// Only changes how Length measures the arc; DoUpdateEndPoint ignores it and always puts
        /// the end at the center's z.
        /// </summary>
        private bool _isHelix = false;

        /// <summary>
        /// Each setter raises CommandChanged, so code that needs a silent change writes the backing
        /// field instead, as DoCopyFrom does.
        /// </summary>
        public double Angle
        {
            get { return _angle; }
            set
            {
                _angle = value;
                InvokeCommandChanged();
            }
        }
        public GlmSharp.dvec3 CenterPoint
        {
            get { return _centerPoint; }
            set
            {
                _centerPoint = value;
                InvokeCommandChanged();
            }
        }
        public bool IsHelix
        {
            get { return _isHelix; }
            set
            {
                _isHelix = value;
                InvokeCommandChanged();
            }
        }

        /// <summary>
        /// The center is the only editable point, so the indexer accepts index 0 alone.
        /// </summary>
        public override int PointCount 
        { 
            get { return 1; }
        }

        public override GlmSharp.dvec3 this[int index]
        {
            get
            {
                if ((index >= PointCount) || (index < 0))
                    throw new IndexOutOfRangeException(string.Format("Index {0} is larger than the maximum of {1}.", index, PointCount));
                return CenterPoint;
            }
            set
            {
                if ((index >= PointCount) || (index < 0))
                    throw new IndexOutOfRangeException(string.Format("Index {0} is larger than the maximum of {1}.", index, PointCount));
                CenterPoint = value;
            }
        }
        /// <summary>
        /// Measured from the stored start point, so it only reflects the arc once UpdateEndPoint or
        /// SegmentEndPointPair has set that start. For a helix the radius uses only the xy offset,
        /// and the rise from start z to center z is combined with the arc length as an unrolled
        /// hypotenuse: radius 3, Angle π/2 and rise 4 give arc 4.712 and length about 6.18.
        /// </summary>
        public override double? Length
        {
            get
            {
                var startingPoint = SegmentEndPointPair.Item1;
                if (IsHelix)
                {
                    var radius = (CenterPoint - startingPoint).xy.Length;
                    var arcLength = radius * Angle;
                    var height = CenterPoint.z - startingPoint.z;
                    return Math.Sqrt(height * height + arcLength * arcLength);
                }
                else
                {
                    // Plain arcs use the full 3D distance and drop the sign of Angle: radius 10
                    // and Angle -π/2 give about 15.71.
                    var radius = (CenterPoint - startingPoint).Length;
                    return Math.Abs(radius * Angle);
                }
            }
        }
        public override string Label
        { 
            get { return GUIResources.Arc; } 
        }

        // Optimization: Faster String.Format() for debugging...
        public override string ToString()
            => ("ArcTo[ " + this.CenterPoint.ToString(" ", CultureInfo.InvariantCulture) + ", " + this.Angle.ToString(CultureInfo.InvariantCulture) + " ]");

        /// <summary>
        /// Supplies the center as the single GUI control point.
        /// </summary>
        public override IList<GlmSharp.dvec3> GenerateCommandPoints()
        {
            List<GlmSharp.dvec3> commandPoints = new List<GlmSharp.dvec3>();

            // Add control point
            commandPoints.Add(this.CenterPoint);

            return commandPoints;
        }
        protected override void DoCopyFrom(BaseMetafileCommand source)
        {
            // IsHelix is copied too, so a copy matches its source's helix setting.
            ArcToMetafileCommand commandSource = (ArcToMetafileCommand)source;
            // Fields are written directly so no event fires per value; the base CopyFrom raises
            // CommandChanged once afterwards. The cast throws InvalidCastException if source is
            // another command type.
            this._angle = commandSource.Angle;
            this._centerPoint = commandSource.CenterPoint;
            this._isHelix = commandSource.IsHelix;
        }
        private static GlmSharp.dvec3 TransformPoint(GlmSharp.dvec3 point, GlmSharp.dmat4 transformation)
        {
            return Utils.TransformPoint(point, transformation, true);
        }
        /// <summary>
        /// Runs inside the base Transform, which suspends CommandChanged and transforms the segment
        /// end points itself, so only the center moves here. A negative determinant means the
        /// transform mirrors, which reverses the turning direction: a scale of (-1, 1, 1) turns
        /// +π/2 into -π/2.
        /// </summary>
        protected override void DoTransform(GlmSharp.dmat4 transformation)
        {
            CenterPoint = TransformPoint(this.CenterPoint, transformation);
            var determinant = transformation.Determinant;
            var mirror = determinant >= 0 ? 1 : -1;
            Angle *= mirror;
        }
        /// <summary>
        /// Reversing direction only needs the sweep negated; the base Invert swaps start and end
        /// afterwards.
        /// </summary>
        protected override void DoInvert()
        {
            Angle *= -1;
        }
        /// <summary>
        /// When the x and y scales agree within AngleDelta, the arc stays circular and its length
        /// scales linearly: scale (2, 2.01) gives ratio 1.005 and returns Length × 2. Otherwise the
        /// arc becomes elliptical and the length comes from the equivalent
        /// EllipseToMetafileCommand.
        /// </summary>
        public override double? GetTransformedLength(GlmSharp.dmat4 transformation)
        {
            var scale = Utils.GetScaleAbs(transformation);
            var ratio = scale.y / scale.x;
            if (Math.Abs(ratio - 1) < AngleDelta)
            {
                return Length * scale.x;
            }
            return CreateEllipse().GetTransformedLength(transformation);
        }
        /// <summary>
        /// Rotates the start's xy offset from the center by Angle and places the result at the
        /// center's height: center (0,0,5), start (10,0,0) and Angle π/2 give (0,10,5). The base
        /// UpdateEndPoint stores the start before calling this and stores the returned end.
        /// </summary>
        protected override GlmSharp.dvec3 DoUpdateEndPoint(GlmSharp.dvec3 startingPoint)
        {
            var startVector = startingPoint.xy - CenterPoint.xy;
            var rotatedStartVector = startVector.Rotated(Angle);
            var endPoint = new GlmSharp.dvec3(CenterPoint.xy + rotatedStartVector, CenterPoint.z);
            return endPoint;
        }
        /// <summary>
        /// Accumulates differences across a multi-selection. A property already marked INVALID is
        /// left alone; otherwise it is marked INVALID when the two centers differ by at least
        /// ScaleDelta in any coordinate, when the angles differ by that much, or when the helix
        /// flags differ. Commands of another type are ignored.
        /// </summary>
        protected override void DoCompareWith(BaseMetafileCommand other, PropertyMask dirtyStatusMask)
        {
            if (!(other is ArcToMetafileCommand _command))
                return;

            var propName = dirtyStatusMask.GetPropertyFullName(typeof(ArcView), nameof(ArcView.Center));
            var propFlag = dirtyStatusMask.PropertyMap[propName];
            if (!propFlag.HasFlag(MultipleValuesFlag.INVALID) &&
                (GlmSharp.dvec3.Abs(CenterPoint - _command.CenterPoint) >= new GlmSharp.dvec3(ScaleDelta)).Any)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.INVALID);

            propName = dirtyStatusMask.GetPropertyFullName(typeof(ArcView), nameof(ArcView.Angle));
            propFlag = dirtyStatusMask.PropertyMap[propName];
            if (!propFlag.HasFlag(MultipleValuesFlag.INVALID) && Math.Abs(Angle - _command.Angle) >= ScaleDelta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.INVALID);

            propName = dirtyStatusMask.GetPropertyFullName(typeof(ArcView), nameof(ArcView.IsHelix));
            propFlag = dirtyStatusMask.PropertyMap[propName];
            // !IsHelix == other IsHelix holds exactly when the two flags differ.
            if (!propFlag.HasFlag(MultipleValuesFlag.INVALID) && !IsHelix == _command.IsHelix)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.INVALID);
        }
        /// <summary>
        /// The mask is attached to the view so ShowUICallback can later tell which fields were
        /// edited.
        /// </summary>
        public override BaseMetafileCommandView ShowUI(string id, PropertyMask dirtyStatusMask)
        {
            var line = new ArcView
            {
                Mask = dirtyStatusMask,
                Angle = Angle,
                Center = CenterPoint,
                IsHelix = IsHelix,
            };
            return line;
        }
        /// <summary>
        /// Without a mask every value from the view is applied; with one, only fields flagged
        /// EDITED are. A null view value keeps the current value, and each applied setter raises
        /// CommandChanged.
        /// </summary>
        public override void ShowUICallback(BaseMetafileCommandView settingsView)
        {
            if (!(settingsView is ArcView view))
                return;

            var mask = view.Mask;
            var angleState = MultipleValuesFlag.NONE;
            var centerState = MultipleValuesFlag.NONE;
            var helixState = MultipleValuesFlag.NONE;
            if (mask != null)
            {
                var type = typeof(ArcView);
                var propName = mask.GetPropertyFullName(type, nameof(ArcView.Angle));
                angleState = mask.PropertyMap[propName];

                propName = mask.GetPropertyFullName(type, nameof(ArcView.Center));
                centerState = mask.PropertyMap[propName];

                propName = mask.GetPropertyFullName(type, nameof(ArcView.IsHelix));
                helixState = mask.PropertyMap[propName];
            }

            if (mask is null || angleState.HasFlag(MultipleValuesFlag.EDITED))
                Angle = view.Angle ?? this._angle;
            if (mask is null || centerState.HasFlag(MultipleValuesFlag.EDITED))
                CenterPoint = view.Center ?? this._centerPoint;
            if (mask is null || helixState.HasFlag(MultipleValuesFlag.EDITED))
                IsHelix = view.IsHelix ?? this._isHelix;
        }

        /// <summary>
        /// Compares the start point and center per coordinate within posDelta and the sweep within
        /// AngleDelta; the end point follows from those, so it is not compared. A null or non-arc
        /// obj yields false, because the &amp;&amp; chain stops before other is dereferenced.
        /// </summary>
        public override bool IsEqual(object obj, double posDelta = 500)
        {
            var other = obj as ArcToMetafileCommand;

            var isEqual = other != null;
            isEqual = isEqual && AreVecsEqual(this.SegmentEndPointPair.Item1, other.SegmentEndPointPair.Item1, posDelta);
            isEqual = isEqual && AreVecsEqual(this._centerPoint, other._centerPoint, posDelta);
            isEqual = isEqual && Math.Abs(this._angle - other._angle) < AngleDelta;

            return isEqual;
        }
        /// <summary>
        /// Walks the arc with a scratch ArcTo segment whose sweep is Angle split into equal steps
        /// no larger than 2π/numOfPoints, adding each step's end to the polyline. It then calls the
        /// polyline's UpdateEndPoint with this arc's start and thins the points using
        /// collinearityDistance.
        /// </summary>
        public override PolyLineMetafileCommand CreatePolyline(int numOfPoints = 500, double collinearityDistance = 100)
        {
            PolyLineMetafileCommand polyline = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            ArcToMetafileCommand segment = (ArcToMetafileCommand)MetafileCommandFactory(typeof(ArcToMetafileCommand));

            // A numOfPoints of 0 falls back to 32 steps per full turn. With 500 and Angle π,
            // deltaAngle is 2π/500, giving 250 steps of π/250; a zero or tiny Angle still gets one
            // step.
            var maxPoints = numOfPoints == 0 ? 32 : numOfPoints;
            var deltaAngle = 2 * Math.PI / maxPoints;
            var pointCount = Math.Abs((int)Math.Ceiling(this.Angle / deltaAngle));
            pointCount = pointCount < 1 ? 1 : pointCount;
            var polylineSegmentAngle = this.Angle / pointCount;
            var startingPoint = this.SegmentEndPointPair.Item1;
            var endPoint = GlmSharp.dvec3.Zero;

            // Prepare segment
            segment.CenterPoint = this.CenterPoint;
            segment.Angle = polylineSegmentAngle;

            // Create first polyline segment starting/ending point
            segment.SegmentEndPointPair = (this.SegmentEndPointPair.Item1, endPoint);
            // This first call yields the end of the first step, which the loop adds before
            // advancing.
            segment.UpdateEndPoint(startingPoint);
            var spEp = segment.SegmentEndPointPair;
            startingPoint = spEp.Item1;
            var deltaEndPoint = spEp.Item2;

            // Build polyline segments
            for (int segmentIndex = 1; segmentIndex < pointCount + 1; segmentIndex++)
            {
                // Each iteration adds the current step end and computes the next one from it, so
                // pointCount ends are added; the end computed after the final add is discarded.
                polyline.AddPoint(deltaEndPoint);
                startingPoint = deltaEndPoint;

                segment.SegmentEndPointPair = (startingPoint, endPoint);
                segment.UpdateEndPoint(startingPoint);
                spEp = segment.SegmentEndPointPair;
                startingPoint = spEp.Item1;
                deltaEndPoint = spEp.Item2;
            }

            // Fix first and last points
            polyline.UpdateEndPoint(this.SegmentEndPointPair.Item1);

            polyline.RemoveStraightPoints(collinearityDistance);

            return polyline;
        }
        /// <summary>
        /// AxesRatio 1 makes the ellipse a circle with the same center, sweep and end points, which
        /// the scaling paths use when x and y scales differ.
        /// </summary>
        public override EllipseToMetafileCommand CreateEllipse()
        {
            EllipseToMetafileCommand ellipse = (EllipseToMetafileCommand)MetafileCommandFactory(typeof(EllipseToMetafileCommand));
            ellipse.AxesRatio = 1;
            ellipse.CenterPoint = CenterPoint;
            ellipse.SweepAngle = Angle;
            ellipse.SegmentEndPointPair = SegmentEndPointPair;
            return ellipse;
        }
        /// <summary>
        /// Splits the sweep into equal pieces of at most π/2 and approximates each with a cubic
        /// whose control points sit k·r along the tangents at its ends, where k = 4/3·tan(θ/4).
        /// Angle 3π/4 gives 2 pieces of 3π/8; a zero Angle yields an empty list.
        /// </summary>
        public override List<CubicCurveToMetafileCommand> CreateCubicCurves()
        {
            var curveSegments = new List<CubicCurveToMetafileCommand>();

            var numOfSegments = (int)Math.Ceiling(Math.Abs(Angle) / (Math.PI / 2));
            var radius = GlmSharp.dvec3.Distance(CenterPoint, SegmentEndPointPair.Item1);

            var deltaAngle = Angle / numOfSegments;

            // evaluate control point distance for arc quad. curve approximation
            // acc to https://pomax.github.io/bezierinfo/chapters/arcapproximation/arc.svg
            var k = 4 * Math.Tan(deltaAngle / 4) / 3;

            var tmpCenterPoint = CenterPoint;

            // store start point for restoration after splitting
            var startingPoint = SegmentEndPointPair.Item1;
            var startPnt = startingPoint;

            // store original angle for restoration after splitting
            var orgAngle = Angle;
            // set angle to delta angle for splitting
            Angle = deltaAngle;

            // Reusing this command with the reduced Angle lets UpdateEndPoint compute each piece's
            // end, but that overwrites this arc's SegmentEndPointPair, and setting Angle raises
            // CommandChanged. That is why Angle and the end are restored after the loop.
            for (int segmentIdx = 0; segmentIdx < numOfSegments; segmentIdx++)
            {
                UpdateEndPoint(startingPoint);
                var endPoint = SegmentEndPointPair.Item2;

                var startingVector = startingPoint - tmpCenterPoint;
                var endVector = endPoint - tmpCenterPoint;

                // Crossing UnitZ with the radius vector turns it 90° counterclockwise in xy,
                // giving a tangent as long as the xy radius. A negative deltaAngle makes k
                // negative, which flips the tangent to the travel direction.
                var unitCrossStartVector = GlmSharp.dvec3.Cross(GlmSharp.dvec3.UnitZ, startingVector);
                var unitCrossEndVector = GlmSharp.dvec3.Cross(GlmSharp.dvec3.UnitZ, endVector);

                var p0 = startingPoint;
                var p1 = startingPoint + k * unitCrossStartVector;
                var p2 = endPoint - k * unitCrossEndVector;
                var p3 = endPoint;

                CubicCurveToMetafileCommand metafileCommand = (CubicCurveToMetafileCommand)MetafileCommandFactory(typeof(CubicCurveToMetafileCommand));
                metafileCommand.SegmentEndPointPair = (startingPoint, endPoint);
                metafileCommand.FirstControlPoint = p1;
                metafileCommand.SecondControlPoint = p2;
                metafileCommand.EndPoint = endPoint;
                curveSegments.Add(metafileCommand);
                startingPoint = endPoint;
            }
            // restore angle
            Angle = orgAngle;
            // restore end point
            UpdateEndPoint(startPnt);
            return curveSegments;
        }
        /// <summary>
        /// Uses the same scheme with pieces of at most π/4. The single control point lies on the
        /// start tangent at distance r·tan(θ/2), where the two end tangents meet. Angle π/2 gives 2
        /// pieces of π/4, each control point about 0.414·r from its start.
        /// </summary>
        public override List<QuadraticCurveToMetafileCommand> CreateQuadraticCurves()
        {
            var curveSegments = new List<QuadraticCurveToMetafileCommand>();

            var numOfSegments = (int)Math.Ceiling(Math.Abs(Angle) / (Math.PI / 4));
            var radius = GlmSharp.dvec3.Distance(CenterPoint, SegmentEndPointPair.Item1);

            var deltaAngle = Angle / numOfSegments;

            // evaluate control point distance for arc quad. curve approximation
            // acc to https://pomax.github.io/bezierinfo/chapters/arcapproximation/arc.svg
            var k = 4 * Math.Tan(deltaAngle / 4) / 3;

            var tmpCenterPoint = CenterPoint;

            // store start point for restoration after splitting
            var startingPoint = SegmentEndPointPair.Item1;
            var startPnt = startingPoint;

            // store original angle for restoration after splitting
            var orgAngle = Angle;
            // set angle to delta angle for splitting
            Angle = deltaAngle;

            var controlPoint = GlmSharp.dvec3.Zero;
            for (int segmentIdx = 0; segmentIdx < numOfSegments; segmentIdx++)
            {
                UpdateEndPoint(startingPoint);
                var endPoint = SegmentEndPointPair.Item2;

                var startingVector = startingPoint - tmpCenterPoint;
                var endVector = endPoint - tmpCenterPoint;

                var startingAngle = Math.Atan2(startingVector.y, startingVector.x);
                var endAngle = Math.Atan2(endVector.y, endVector.x);

                // (-r·sinα, r·cosα) is the counterclockwise tangent of length r at start angle α;
                // its z stays 0.
                controlPoint.x = -radius * Math.Sin(startingAngle);
                controlPoint.y = radius * Math.Cos(startingAngle);

                var p0 = startingPoint;
                var p1 = startingPoint + Math.Tan((endAngle - startingAngle) / 2.0) * controlPoint;
                var p2 = endPoint;

                QuadraticCurveToMetafileCommand metafileCommand = (QuadraticCurveToMetafileCommand)MetafileCommandFactory(typeof(QuadraticCurveToMetafileCommand));
                metafileCommand.SegmentEndPointPair = (startingPoint, endPoint);
                metafileCommand.ControlPoint = p1;
                metafileCommand.EndPoint = endPoint;
                curveSegments.Add(metafileCommand);
                startingPoint = endPoint;
            }
            // restore angle
            Angle = orgAngle;
            // restore end point
            UpdateEndPoint(startPnt);
            return curveSegments;
        }
        /// <summary>
        /// Flattens start, end and center onto z = 0; setting CenterPoint raises CommandChanged.
        /// </summary>
        public override void SetZCoordsToZero()
        {
            var pnts = this.SegmentEndPointPair;
            var start = pnts.Item1;
            var end = pnts.Item2;
            var center = CenterPoint;
            center.z = end.z = start.z = 0.0;
            CenterPoint = center;
            SegmentEndPointPair = (start, end);
            DoUpdateEndPoint(start);
        }
        /// <summary>
        /// Halves the sweep. The first half starts at this arc's start, and its computed end
        /// becomes the second half's start, so Angle π yields two π/2 arcs meeting at the midpoint.
        /// </summary>
        public override List<BaseMetafileCommand> SplitIntoTwo()
        {
            var metafiles = new List<BaseMetafileCommand>();

            var firstPart = (ArcToMetafileCommand)MetafileCommandFactory(typeof(ArcToMetafileCommand));
            var secondPart = (ArcToMetafileCommand)MetafileCommandFactory(typeof(ArcToMetafileCommand));

            firstPart.CenterPoint = secondPart.CenterPoint = this.CenterPoint;
            firstPart.Angle = secondPart.Angle = this.Angle / 2.0;
            firstPart.SegmentEndPointPair = this.SegmentEndPointPair;
            firstPart.UpdateEndPoint(this.SegmentEndPointPair.Item1);
            secondPart.SegmentEndPointPair = (firstPart.SegmentEndPointPair.Item2, this.SegmentEndPointPair.Item2);
            secondPart.UpdateEndPoint(secondPart.SegmentEndPointPair.Item1);

            metafiles.Add(firstPart);
            metafiles.Add(secondPart);

            return metafiles;
        }
        /// <summary>
        /// The base SplitByLength calls this only when length is below the transformed length.
        /// Under uniform scale, the split angle is the length mapped back to untransformed units
        /// and divided by the radius, with Angle's sign: radius 10, scale 2 and length 20 give 1
        /// rad, and the right part takes Angle minus that.
        /// </summary>
        protected override (BaseMetafileCommand leftPart, BaseMetafileCommand rightPart) DoSplitByLength(double length, GlmSharp.dmat4 transformation)
        {
            BaseMetafileCommand leftPart = null;
            BaseMetafileCommand rightPart = null;

            Utils.GetScaleAbsRotation(transformation, out var scale, out var _);

            if (Math.Abs(scale.x - scale.y) < ScaleDelta)
            {
                var leftCmd = (ArcToMetafileCommand)MetafileCommandFactory(typeof(ArcToMetafileCommand));
                leftCmd.CenterPoint = CenterPoint;
                var rightCmd = (ArcToMetafileCommand)MetafileCommandFactory(typeof(ArcToMetafileCommand));
                rightCmd.CenterPoint = CenterPoint;

                var radius = (CenterPoint - SegmentEndPointPair.Item1).Length;
                leftCmd.Angle = Math.Sign(Angle) * length / radius / scale.x;
                rightCmd.Angle = Angle - leftCmd.Angle;

                // The left part starts at this arc's start and the right part at the left's
                // computed end, so the two join exactly.
                leftCmd.UpdateEndPoint(SegmentEndPointPair.Item1);
                rightCmd.UpdateEndPoint(leftCmd.SegmentEndPointPair.Item2);

                leftPart = leftCmd;
                rightPart = rightCmd;
            }
            else
            {
                // Arc with different x and y scale becomes an ellipse
                EllipseArithmetic.SplitMetafileCommandByLength(length, CreateEllipse(), transformation, 1, out EllipseToMetafileCommand leftEllipse, out EllipseToMetafileCommand rightEllipse);
                leftPart = leftEllipse;
                rightPart = rightEllipse;
            }

            return (leftPart, rightPart);
        }
    }
}
