/*
 * Models an elliptical arc path command by a center, an axes ratio, an orientation angle and a
 * signed sweep angle in radians. Its start point is SegmentEndPointPair.Item1, held by the base
 * class. Length uses a closed-form perimeter when the sweep is near a whole multiple of π, and
 * EllipseArithmetic otherwise. In helix mode that length is then stretched by the height between
 * the start and the center. The arc converts to a polyline, to cubic or quadratic Bézier pieces,
 * or to an arc built from that polyline. The Bézier conversions move this command to the origin
 * while they run and put it back before returning.
 */
#nullable enable

using GlmSharp;

using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.GUI;

using System;
using System.Collections.Generic;
using System.Globalization;


namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    public class EllipseToMetafileCommand : BaseMetafileCommand
    {
        /// <summary>
        /// Angle of the ellipse's axes, in radians; it feeds Math.Cos and Math.Sin directly in the
        /// Bézier formulas.
        /// </summary>
        private double _orientationAngle;

        /// <summary>
        /// Signed angle the arc covers, in radians; its sign gives the direction, and DoInvert only
        /// negates it.
        /// </summary>
        private double _sweepAngle;

        /// <summary>
        /// Ratio of the ellipse's axes; it is compared with AngleDelta in IsEqual and is recomputed
        /// whenever the command is transformed.
        /// </summary>
        private double _axesRatio;

        private dvec3 _centerPoint;

        /// <summary>
        /// When true, the end point takes the center's z and the length includes the vertical rise
        /// from the start to the center.
        /// </summary>
        private bool _isHelix;

        public double OrientationAngle
        {
            get => _orientationAngle;
            set
            {
                _orientationAngle = value;
                InvokeCommandChanged();
            }
        }

        public double SweepAngle
        {
            get => _sweepAngle;
            set
            {
                _sweepAngle = value;
                InvokeCommandChanged();
            }
        }

        public double AxesRatio
        {
            get => _axesRatio;
            set
            {
                _axesRatio = value;
                InvokeCommandChanged();
            }
        }

        public dvec3 CenterPoint
        {
            get => _centerPoint;
            set
            {
                _centerPoint = value;
                InvokeCommandChanged();
            }
        }

        public bool IsHelix
        {
            get => _isHelix;
            set
            {
                _isHelix = value;
                InvokeCommandChanged();
            }
        }


        /// <summary>
        /// Only the center is exposed as an indexed point; the start and end live in
        /// SegmentEndPointPair.
        /// </summary>
        public override int PointCount => 1;

        public override dvec3 this[int index]
        {
            get
            {
                // Only index 0 passes, and it always returns the center.
                if (index >= PointCount || index < 0)
                    throw new IndexOutOfRangeException($"Index {index}" +
                        $" is larger than the maximum of {this.PointCount}.");

                return CenterPoint;
            }
            set
            {
                if (!(index < this.PointCount))
                    throw new IndexOutOfRangeException($"Index {index}" +
                       $" is larger than the maximum of {this.PointCount}.");

                // Writing goes through the CenterPoint setter, so the change notification is
                // raised.
                CenterPoint = value;   
            } 
        }

        /// <summary>
        /// Recomputed on every read; no value is cached.
        /// </summary>
        public override double? Length => GetLength();


        public override IList<dvec3> GenerateCommandPoints() =>
           new List<dvec3>() { CenterPoint };

        /// <summary>
        /// IsHelix is copied along with the other ellipse parameters.
        /// </summary>
        protected override void DoCopyFrom(BaseMetafileCommand source)
        {

            // The cast throws InvalidCastException for any other command type. Fields are written
            // directly, so no change notifications fire during the copy.
            var ellipseSource = (EllipseToMetafileCommand)source;
            _orientationAngle = ellipseSource.OrientationAngle;
            _sweepAngle = ellipseSource.SweepAngle;
            _axesRatio = ellipseSource.AxesRatio;
            _isHelix = ellipseSource.IsHelix;

            _centerPoint = ellipseSource.CenterPoint;
        }

        public override BaseMetafileCommandView ShowUI(string id, PropertyMask dirtyStatusMask)
        {
            EllipseView view = new EllipseView()
            {
                SweepAngle = SweepAngle,
                OrientationAngle = OrientationAngle,
                AxesRatio = AxesRatio,
                Center = CenterPoint,
                IsHelix = IsHelix,
            };

            return view;
        }

        public override void ShowUICallback(BaseMetafileCommandView settingsView)
        {
            // Views of any other type are ignored. Each assignment below uses a setter, so one
            // change notification is raised per property.
            if (settingsView is not EllipseView ellipseView) return;

            SweepAngle = ellipseView.SweepAngle;
            OrientationAngle = ellipseView.OrientationAngle;
            AxesRatio = ellipseView.AxesRatio;
            CenterPoint = ellipseView.Center;
            IsHelix = ellipseView.IsHelix;
        }

        public override string Label => GUIResources.Ellipse;

        public override string ToString()
        {
            // Invariant culture keeps the decimal separator a dot whatever the machine's locale.
            return $"EllipseTo[ " +
                $"{CenterPoint.ToString(" ", CultureInfo.InvariantCulture)}, " +
                $"{AxesRatio.ToString(CultureInfo.InvariantCulture)}, " +
                $"{OrientationAngle.ToString(CultureInfo.InvariantCulture)}, " +
                $"{SweepAngle.ToString(CultureInfo.InvariantCulture)} ]";
        }

        /// <summary>
        /// Ramanujan's second approximation of an ellipse's perimeter from semi-axes a and b; for a
        /// = b = 1, inner is 0 and the result is 2π. If a and b are both 0, it divides 0 by 0 and
        /// yields NaN.
        /// </summary>
        public double CalculatePerimeter(double a, double b)
        {
            double inner = Math.Pow(a - b, 2) / Math.Pow(a + b, 2);
            return Math.PI * (a + b) * (1 + (3 * inner / (10 + Math.Sqrt(4 - 3 * inner))));
        }

        /// <summary>
        /// Wraps the matrix so TransformPoint can take it by read-only reference through `in`.
        /// </summary>
        private struct TransformPointReadonlyArgs
        {
            public dmat4 transformation;
        }

        /// <summary>
        /// useOffset: true applies the translation part of the matrix as well as scale and
        /// rotation.
        /// </summary>
        private static dvec3 TransformPoint(dvec3 point, 
            in TransformPointReadonlyArgs a) => 
            Utils.TransformPoint(point, a.transformation, useOffset: true);

        protected override void DoTransform(dmat4 transformation)
        {
            var p = new TransformPointReadonlyArgs
            {
                transformation = transformation
            };

            // Splits the matrix into absolute per-axis scale and a rotation angle; the ratio and
            // orientation updates below both need them.
            Utils.GetScaleAbsRotation(p.transformation, out dvec2 kScaleAbs, out double kRotation);
            
            // The center is moved first, so CalcScaledAxesRatio below sees both the transformed
            // start and the transformed center. The start itself is transformed here only to
            // derive the new ratio.
            CenterPoint = TransformPoint(CenterPoint, p);

            AxesRatio = EllipseArithmetic.CalcScaledAxesRatio(TransformPoint(SegmentEndPointPair.Item1, p),
                CenterPoint,
                OrientationAngle,
                AxesRatio,
                kScaleAbs,
                out double scaledOrientation, out _, out _);
            // The orientation that comes out after scaling is then turned by the matrix's
            // rotation. The sweep is left unchanged.
            OrientationAngle = scaledOrientation + kRotation;
        }

        protected override void DoInvert()
        {
            // Reverses the direction of travel around the same center; for example, π/2 becomes
            // -π/2.
            SweepAngle = -SweepAngle;
        }

        public override double? GetTransformedLength(dmat4 transformation)
        {
            // Only the absolute scale is needed for the closed-form branch; the general branch
            // transforms the full ellipse.
            dvec2 kScaleAbs = Utils.GetScaleAbs(transformation);

            var kDelta = 0.001;
            double length;
            // True when the sweep is within 0.001 of a whole multiple of π. A sweep of 2π gives 2
            // % 1 = 0 and takes this branch; π/2 gives 0.5 and does not. 0.9999π gives 0.9999,
            // which is not below 0.001, so it takes the general branch.
            if (Math.Abs(SweepAngle / Math.PI) % 1 < kDelta)
            {
                // Called only for the scaled semi-axes a and b; the scaled orientation is
                // discarded.
                EllipseArithmetic.CalcScaledAxesRatio(SegmentEndPointPair.Item1,
                    CenterPoint,
                    OrientationAngle,
                    AxesRatio,
                    kScaleAbs,
                    out _, out double a, out double b);
                // By the ellipse's symmetry about its center, a half turn covers half the
                // perimeter from any start. So perimeter × sweep / 2π is exact here: for example,
                // sweep π gives half the perimeter.
                length = Math.Abs(CalculatePerimeter(a, b) * SweepAngle / (2 * Math.PI));
            }
            else
            {
                // Otherwise the whole ellipse is transformed into a new command and measured as a
                // real arc.
                var transformedEllipse = EllipseArithmetic.TransformEllipseToMetafileCommand(
                    this, transformation);
                length = EllipseArithmetic.GetLength(transformedEllipse);
            }

            // Both branches get the helix stretch, if it applies.
            return GetHelixPerimiter(length);
        }

        /// <summary>
        /// Same two-branch scheme as GetTransformedLength, but in untransformed coordinates;
        /// Ellipse3D supplies the semi-axes from the start, the center, the orientation and the
        /// ratio.
        /// </summary>
        private double? GetLength()
        {
            var kStart = SegmentEndPointPair.Item1;

            var kDelta = 0.001;
            double length;
            if (Math.Abs(SweepAngle / Math.PI) % 1 < kDelta)
            {
                Ellipse3D.ConvertParameters2D(kStart,
                    CenterPoint,
                    OrientationAngle,
                    AxesRatio,
                    out double a, out double b, out _);
                length = Math.Abs(CalculatePerimeter(a, b) * SweepAngle / (2 * Math.PI));
                return GetHelixPerimiter(length);
            }

            return GetHelixPerimiter(EllipseArithmetic.GetLength(this));
        }

        /// <summary>
        /// Treats the helix as unrolled: its length is the hypotenuse of the planar length and the
        /// height. For example, a planar length of 3 with a height of 4 gives 5. The height is
        /// measured from the start z to the center z, which matches DoUpdateEndPoint placing a
        /// helix end at the center's z.
        /// </summary>
        private double GetHelixPerimiter(double perimeter)
        {
            if (!IsHelix) return perimeter;

            var height = CenterPoint.z - SegmentEndPointPair.Item1.z;
            return Math.Sqrt(height * height + perimeter * perimeter);
        }

        protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
        {
            var endPoint = EllipseArithmetic.GetEllipseArcEndPoint(this, startingPoint);
            // dvec3 is a struct, so endPoint is a local copy and changing its z does not affect
            // the arithmetic result.
            if (IsHelix) endPoint.z = CenterPoint.z;
            return endPoint;
        }

        /// <summary>
        /// d is the distance tolerance handed to AreVecsEqual for the start and the center; the
        /// three scalar values use the base class's AngleDelta. Because &amp;&amp; short-circuits,
        /// other! is dereferenced only when other is non-null.
        /// </summary>
        public override bool IsEqual(object? obj, double d = 500)
        {
            var other = obj as EllipseToMetafileCommand;

            bool res = other != null;
            res = res && AreVecsEqual(this.SegmentEndPointPair.Item1, other!.SegmentEndPointPair.Item1, d);
            res = res && AreVecsEqual(this._centerPoint, other!._centerPoint, d);

            res = res && Math.Abs(_orientationAngle - other!._orientationAngle) < AngleDelta;
            res = res && Math.Abs(_sweepAngle - other!._sweepAngle) < AngleDelta;
            res = res && Math.Abs(_axesRatio - other!._axesRatio) < AngleDelta;
            return res;
        }

        public override PolyLineMetafileCommand CreatePolyline(
            int numOfPoints = 500, 
            double collinearityDistance = 100)
        {
            var polyLine = (PolyLineMetafileCommand)MetafileCommandFactory
                .Invoke(typeof(PolyLineMetafileCommand));

            // A helper arc whose sweep grows by delta on each step while its start stays fixed.
            // Each point is computed from the original start, so rounding does not build up from
            // one point to the next.
            var ellipse = (EllipseToMetafileCommand)MetafileCommandFactory
                .Invoke(typeof(EllipseToMetafileCommand));

            // 0 points becomes 32. maxRadian is the largest angle one step may span.
            var pointsCnt = numOfPoints == 0 ? 32 : numOfPoints;
            double maxRadian = Math.PI * 2 / pointsCnt;
            // Worked example: sweep π with 32 points gives maxRadian π/16, so stepCount is 16 and
            // delta is π/16. For sweep -π, Ceiling gives -16 and Abs makes it 16, while delta
            // stays -π/16 and keeps the direction. A zero sweep is clamped to one step of 0.
            int stepCount = Math.Abs((int)Math.Ceiling(SweepAngle / maxRadian));
            stepCount = stepCount < 1 ? 1 : stepCount;
            var delta = SweepAngle / stepCount;

            var start = SegmentEndPointPair.Item1;
            ellipse.CenterPoint = CenterPoint;
            ellipse.AxesRatio = AxesRatio;
            ellipse.OrientationAngle = OrientationAngle;
            ellipse.SweepAngle = delta;

            ellipse.UpdateEndPoint(start);
            var end = ellipse.SegmentEndPointPair.Item2;

            for (int i = 1; i < stepCount + 1; i++)
            {
                // Adds the ends at delta, 2·delta, …, stepCount·delta = SweepAngle. The start is
                // not added here; the polyline gets it through UpdateEndPoint below.
                polyLine.AddPoint(end);
                ellipse.SweepAngle += delta;
                ellipse.UpdateEndPoint(start);
                end = ellipse.SegmentEndPointPair.Item2;
            }

            polyLine.UpdateEndPoint(SegmentEndPointPair.Item1);

            // Drops points that RemoveStraightPoints judges collinear within collinearityDistance,
            // which thins straight stretches.
            polyLine.RemoveStraightPoints(collinearityDistance);

            return polyLine;
        }

        public override List<CubicCurveToMetafileCommand> CreateCubicCurves()
        {
            var curves = new List<CubicCurveToMetafileCommand>();

            // Each cubic piece spans at most π/2. For example, a sweep of 3π/4 gives ceil(1.5) = 2
            // pieces of 3π/8. A zero sweep gives 0 pieces, the loop never runs, and an empty list
            // comes back after the values are restored.
            int numCurves = (int)Math.Ceiling(Math.Abs(SweepAngle) / (Math.PI / 2));
            double segmentAngle = SweepAngle / numCurves;

            // The center, the start and the sweep are saved so that the command can be put back
            // after it is shifted below.
            var center = CenterPoint;
            var first = SegmentEndPointPair.Item1;
            var sweepAngle = SweepAngle;


            // Shifts this command so its center is the origin; the formulas below assume that. The
            // setters fire change notifications, and the shifted state is visible until the
            // restore at the end.
            CenterPoint = dvec3.Zero;
            SegmentEndPointPair = new(
                SegmentEndPointPair.Item1 - center, SegmentEndPointPair.Item2 - center);

            var waypoint = CenterPoint;
            var prevEndPoint = SegmentEndPointPair.Item1;

            dvec3 start2CentreVec, centre2endVec;
            start2CentreVec = centre2endVec = new dvec3();
            SweepAngle = segmentAngle;

            // Covert the arc into a sequence of cubic curves.
            for (int i = 0; i < numCurves; i++)
            {
                // Computes this piece's end from its start, using the per-piece sweep set before
                // the loop.
                this.UpdateEndPoint(prevEndPoint);

                // Yields the semi-axes A and B and kPhase, the start's angular parameter on the
                // ellipse; newA below is the parameter at the piece's end.
                Ellipse3D.ConvertParameters2DWithCorr(prevEndPoint,
                    waypoint,
                    OrientationAngle,
                    AxesRatio,
                    out double A,
                    out double B,
                    out double kPhase);

                var newA = kPhase + SweepAngle;
                var endpoint = SegmentEndPointPair.Item2;

                /// https://stackoverflow.com/questions/4137145/how-to-find-control-points-given-an-elliptical-arc
                double kMultiplier = (
                    Math.Sin(newA - kPhase) *
                    (
                        Math.Sqrt(
                            4 + 3 * 
                            Math.Pow(Math.Tan((newA - kPhase) / 2), 2)
                        ) - 1
                    )) / 3;

                // kMultiplier above is the control-arm factor sin Δ·(√(4 + 3tan²(Δ/2)) − 1)/3 for
                // Δ = newA − kPhase; for Δ = π/2 it is (√7 − 1)/3 ≈ 0.5486. This vector is the
                // derivative of R(orientation)·(A cos θ, B sin θ) at θ = kPhase, that is, the
                // tangent at the start; its z stays 0.
                start2CentreVec.x = (-A * Math.Cos(OrientationAngle) * Math.Sin(kPhase)) -
                                    (B * Math.Sin(OrientationAngle) * Math.Cos(kPhase));
                start2CentreVec.y = (-A * Math.Sin(OrientationAngle) * Math.Sin(kPhase)) +
                                    (B * Math.Cos(OrientationAngle) * Math.Cos(kPhase));

                // The same derivative at the end parameter newA gives the tangent at the end.
                centre2endVec.x = (-A * Math.Cos(OrientationAngle) * Math.Sin(newA)) -
                                  (B * Math.Sin(OrientationAngle) * Math.Cos(newA));
                centre2endVec.y = (-A * Math.Sin(OrientationAngle) * Math.Sin(newA)) +
                                  (B * Math.Cos(OrientationAngle) * Math.Cos(newA));

                var p0 = prevEndPoint;
                // Control points lie along the tangents: c1 is ahead of the start, and c2 is
                // behind the end.
                var c1 = prevEndPoint + (kMultiplier * start2CentreVec);
                var c2 = endpoint - (kMultiplier * centre2endVec);
                var p1 = endpoint;

                var segment = (CubicCurveToMetafileCommand)MetafileCommandFactory
                    .Invoke(typeof(CubicCurveToMetafileCommand));
                segment.SegmentEndPointPair = new(p0, p1);
                segment.FirstControlPoint = c1;
                segment.SecondControlPoint = c2;
                segment.EndPoint = p1;

                curves.Add(segment);

                // The next piece starts where this one ends, so the pieces join up.
                prevEndPoint = endpoint;
            }

            // Recovers the values.
            foreach (var curve in curves)
            {
                // Moves each piece back by the saved center to return to the original coordinates.
                curve.SegmentEndPointPair = new(curve.SegmentEndPointPair.Item1 + center, curve.SegmentEndPointPair.Item2 + center);
                curve.FirstControlPoint += center;
                curve.SecondControlPoint += center;
                curve.EndPoint += center;
            }

            CenterPoint = center;
            // Item2 is zero only until UpdateEndPoint below recomputes the real end from the
            // restored start, center and sweep.
            SegmentEndPointPair = new (first, dvec3.Zero);
            SweepAngle = sweepAngle;
            this.UpdateEndPoint(first);

            return curves;
        }

        public override List<QuadraticCurveToMetafileCommand> CreateQuadraticCurves()
        {
            var curves = new List<QuadraticCurveToMetafileCommand>();

            // Quadratic pieces span at most π/4, so a sweep of π/2 gives 2 pieces; the shift and
            // restore follow the same scheme as CreateCubicCurves.
            int numCurves = (int)Math.Ceiling(Math.Abs(SweepAngle) / (Math.PI / 4));
            double segmentAngle = SweepAngle / numCurves;
            var center = CenterPoint;
            var first = SegmentEndPointPair.Item1;
            var sweepAngle = SweepAngle;

            CenterPoint = dvec3.Zero;
            SegmentEndPointPair = new(SegmentEndPointPair.Item1 - center, SegmentEndPointPair.Item2 - center);

            var waypoint = CenterPoint;
            var prevEndPoint = SegmentEndPointPair.Item1;

            dvec3 start2CentreVec = new();
            SweepAngle = segmentAngle;

            // Converts the arc into a sequence of quadratic curves.
            for (int i = 0; i < numCurves; i++)
            {
                this.UpdateEndPoint(prevEndPoint);

                Ellipse3D.ConvertParameters2DWithCorr(prevEndPoint,
                    waypoint,
                    OrientationAngle,
                    AxesRatio,
                    out double A,
                    out double B,
                    out double C);

                var newA = C + SweepAngle;
                var endpoint = SegmentEndPointPair.Item2;

                // The tangent at the start: the derivative of the rotated ellipse at parameter C.
                start2CentreVec.x = (-A * Math.Cos(OrientationAngle) * Math.Sin(C)) -
                                    (B * Math.Sin(OrientationAngle) * Math.Cos(C));
                start2CentreVec.y = (-A * Math.Sin(OrientationAngle) * Math.Sin(C)) +
                                    (B * Math.Cos(OrientationAngle) * Math.Cos(C));

                var p0 = prevEndPoint;
                // The single control point is where the start and end tangents meet: tan(Δ/2)
                // times the start derivative. For a circle of radius r that is a distance
                // r·tan(Δ/2); Δ = π/4 gives about 0.414r.
                var c0 = prevEndPoint + ((Math.Tan((newA - C) / 2)) * start2CentreVec);
                var p1 = endpoint;

                var segment = (QuadraticCurveToMetafileCommand)MetafileCommandFactory.Invoke(typeof(QuadraticCurveToMetafileCommand));
                segment.SegmentEndPointPair = new (p0, p1);
                segment.ControlPoint = c0;
                segment.EndPoint = p1;

                curves.Add(segment);

                prevEndPoint = endpoint;
            }

            // Recovers the values.
            foreach (var curve in curves)
            {
                curve.SegmentEndPointPair = new (curve.SegmentEndPointPair.Item1 + center, curve.SegmentEndPointPair.Item2 + center);
                curve.ControlPoint += center;
                curve.EndPoint += center;
            }

            CenterPoint = center;
            SegmentEndPointPair = new (first, dvec3.Zero);
            SweepAngle = sweepAngle;
            this.UpdateEndPoint(first);

            return curves;
        }

        public override ArcToMetafileCommand CreateArc(
            int startIdx = -1, 
            int numOfPoints = 0, 
            double delta = 100)
        {
            // delta is passed on as the polyline's collinearity distance; the arc is then fitted
            // to that polyline.
            var polyline = this.CreatePolyline(numOfPoints, delta);
            ArcToMetafileCommand arc = ((BaseMetafileCommand)polyline).CreateArc();
            return arc;
        }

        public override void SetZCoordsToZero()
        {
            var start = SegmentEndPointPair.Item1;
            var end = SegmentEndPointPair.Item2;
            var center = CenterPoint;
            // The points are struct copies, so they are flattened locally and written back below.
            start.z = end.z = center.z = 0;

            CenterPoint = center;
            SegmentEndPointPair = new (start, end);
        }

        protected override (BaseMetafileCommand, BaseMetafileCommand)
            DoSplitByLength(double length, dmat4 transformation)
        {
            // Splitting is handed to EllipseArithmetic, which returns the two resulting commands.
            EllipseArithmetic.SplitMetafileCommandByLength(length,
                                                           this,
                                                           transformation,
                                                           1d,
                                                           out var firstarc,
                                                           out var secondArc);

            return (firstarc, secondArc);
        }
    }
}
