/*
 * Edits and converts a polyline command whose vertices follow an implicit start point,
 * SegmentEndPointPair.Item1, which index -1 stands for in every index loop here. Cleanup methods
 * drop near-duplicate points, retraced runs and intermediate collinear points in place. Conversion
 * methods turn runs of vertices into arcs, quadratic or cubic curves, or cut the polyline into
 * smaller polylines. Each new command comes from MetafileCommandFactory and is cast back to its
 * type. Arc fitting averages the circumcenters of consecutive point triples, then tries both signs
 * of the angle and keeps the one whose end lands nearer a target; these sign helpers leave the arc
 * changed, so callers set Angle and call UpdateEndPoint again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using System.Windows.Input;
using System.Globalization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    public class PolyLineMetafileCommand : BasePolyLineMetafileCommand
    {
        /// <summary>
        /// Typed wrapper so calls can be chained on the derived type; the cast assumes the base
        /// method returns a PolyLineMetafileCommand.
        /// </summary>
        public PolyLineMetafileCommand AddPoints(IEnumerable<dvec3> points)
        {
            return (PolyLineMetafileCommand)DoAddPoints(points);
        }

        /// <summary>
        /// Typed single-point counterpart of AddPoints, with the same cast.
        /// </summary>
        public PolyLineMetafileCommand AddPoint(dvec3 point)
        {
            return (PolyLineMetafileCommand)DoAddPoint(point);
        }

        /// <summary>
        /// A single vertex prints its coordinates joined by spaces under the invariant culture; any
        /// other count, zero included, prints only the number, e.g. the label followed by "[ 7 ]".
        /// </summary>
        public override string ToString()
        {
            return $"{Assets.GUIResources.Polyline}[ " +
                $"{(Points.Count == 1 ? Points.LastOrDefault().ToString(" ", CultureInfo.InvariantCulture) : Points.Count.ToString())}" +
                " ]";
        }

        /// <summary>
        /// Walks backwards so removals never shift the indices still to be visited; of each pair
        /// within tolerance d the earlier point is dropped, so [A, A', A''] collapses to [A'']
        /// after two comparisons.
        /// </summary>
        public void RemoveDuplicatePoints(double d = 500.0)
        {
            dvec3 p, next;
            for (int i = this.InternalPoints.Count - 1; i > 0; i--)
            {
                next = this.InternalPoints[i];
                p = this.InternalPoints[i - 1];
                if (AreVecsEqual(p, next, d))
                    InternalPoints.RemoveAt(i - 1);
            }
            // The start point is not in the list, so a first vertex that repeats it is removed
            // separately.
            p = SegmentEndPointPair.Item1;
            if (this.InternalPoints.Count > 0)
            {
                next = this.InternalPoints[0];
                if (AreVecsEqual(p, next, d))
                    InternalPoints.RemoveAt(0);
            }
        }

        /// <summary>
        /// Collapses runs first, then calls RemoveFirstLoop repeatedly, feeding each returned index
        /// back as the next search start; -1 starts at the start point and the loop ends when -2
        /// comes back.
        /// </summary>
        public void RemoveLoops(double delta = 500.0)
        {
            int lastPointIdx = -1;
            RemoveDuplicatePoints(delta);
            do
            {
                lastPointIdx = RemoveFirstLoop(lastPointIdx, delta);
            } while (lastPointIdx >= -1);
        }

        /// <summary>
        /// Returns the index to resume searching from, or -2 when no repeated point remains after
        /// pointIdx.
        /// </summary>
        private int RemoveFirstLoop(int pointIdx = -1, double delta = 500)
        {
            int firstDuplPointIdx = -2, secondDuplPointIdx = -2, 
                count = 0, nextDuplPointIdx, lastUsedPointIdx, points, lastPointIdx = -2, pIdx;
            dvec3 p;

            // Both indices are left at -2 when nothing repeats, which skips straight to the final
            // return.
            FindFirstDuplicatedStartPointIdx(pointIdx, delta, ref firstDuplPointIdx, ref secondDuplPointIdx);
            if (firstDuplPointIdx >= -1)
            {
                // Count number of duplicated points in row staring with firstDuplPointIdx.
                for (int i = firstDuplPointIdx; i < this.InternalPoints.Count; i++)
                {
                    // pIdx is the point in the second block that lines up with point i in the
                    // first, shifted by the distance between the two repeats.
                    pIdx = secondDuplPointIdx - firstDuplPointIdx + i;
                    p = i == -1 ? SegmentEndPointPair.Item1 : this.InternalPoints[i];
                    if (pIdx < InternalPoints.Count && AreVecsEqual(p, this.InternalPoints[pIdx], delta))
                        count++;
                    else
                        break;
                }
                // If number of duplicated points is smaller than number of points in the first duplicate block
                // duplicates are not necessary at the start of the loop and loop is not closed here
                if (!(count >= 2 && count == secondDuplPointIdx - firstDuplPointIdx + 1))
                {
                    // Not a retraced block, so the next search starts one point later and this
                    // block is left untouched.
                    return firstDuplPointIdx + 1;
                }
                // set the first point that is not part of second duplicate block
                lastUsedPointIdx = secondDuplPointIdx + count - 1;
                // Count number of points that need to be removed from the end of the loop.
                points = CountPoints(InternalPoints[lastUsedPointIdx], firstDuplPointIdx, lastUsedPointIdx, delta);
                // Example: first=0, second=2 and count=3 (P2≈P0, P3≈P1, P4≈P2) give
                // lastUsedPointIdx 4, and CountPoints counts how many of P0..P4 match P4 within
                // delta.
                if (points >= 3)
                {
                    // remove points at the end of the loop
                    pIdx = secondDuplPointIdx - firstDuplPointIdx;
                    // In that example pIdx is 2 and lastPointIdx is 1, so removing twice at index
                    // 1 drops P1 and P2 and leaves P0, P3, P4; returning 1 resumes the search
                    // there.
                    lastPointIdx = lastUsedPointIdx - pIdx - 1;
                    for (int i = 0; i < pIdx; i++) 
                        this.InternalPoints.RemoveAt(lastPointIdx);
                }
                else
                {
                    // remove points at the start of the loop
                    if(lastUsedPointIdx == this.InternalPoints.Count - 1)
                    {
                        // Applies only when the matched block runs to the last vertex: with 5
                        // points, second=2 and lastUsed=4, pIdx is 2 and the two points from index
                        // 3 are dropped.
                        pIdx = this.InternalPoints.Count - secondDuplPointIdx - 1;
                        nextDuplPointIdx = lastUsedPointIdx - pIdx + 1;
                        for (int i = 0; i < pIdx; i++) 
                            this.InternalPoints.RemoveAt(nextDuplPointIdx);
                    }
                    // Returned whether or not anything was removed, so the search resumes after
                    // the matched block.
                    return lastUsedPointIdx + 1;
                }
            }
            // Stays -2 when no repeat was found, which ends RemoveLoops; after an end removal it
            // holds the removal index.
            return lastPointIdx;
        }

        /// <summary>
        /// Tries each start candidate in order and stops at the first that has a later match,
        /// giving the earliest repeated point and its nearest later copy.
        /// </summary>
        private void FindFirstDuplicatedStartPointIdx(int startIdx, double d, 
            ref int firstDuplPointIdx, ref int secondDuplPointIdx)
        {
            int pointIdx;
            firstDuplPointIdx = secondDuplPointIdx = -2;
            for (int i = startIdx; i < this.InternalPoints.Count; i++)
            {
                pointIdx = FindFirstDuplicatedPointIdx(i, d);
                if (pointIdx >= 0)
                {
                    firstDuplPointIdx = i;
                    secondDuplPointIdx = pointIdx;
                    return;
                }
            }
        }

        /// <summary>
        /// Linear search of the points after pointIdx for one within tolerance d; -1 when none
        /// matches.
        /// </summary>
        private int FindFirstDuplicatedPointIdx(int pointIdx, double d)
        {
            dvec3 p = pointIdx == -1 ? SegmentEndPointPair.Item1 : this.InternalPoints[pointIdx];
            for (int i = pointIdx + 1; i < this.InternalPoints.Count; i++)
            {
                if (AreVecsEqual(p, this.InternalPoints[i], d))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The range is inclusive and may start at -1; p counts itself when its own index lies in
        /// the range.
        /// </summary>
        private int CountPoints(dvec3 p, int startIdx, int endIdx, double d)
        {
            int count = 0;
            dvec3 p2;
            for (int i = startIdx; i <= endIdx; i++)
            {
                p2 = i == -1 ? SegmentEndPointPair.Item1 : this.InternalPoints[i];
                if (AreVecsEqual(p, p2, d)) count++;
            }
            return count;
        }


        /// <summary>
        /// A negative tolerance leaves the points unchanged.
        /// </summary>
        public void RemoveStraightPoints(double delta = 0.01)
        {
            if (delta < 0) return;
            // A last vertex equal to the start point is taken off first so the closing point
            // cannot be merged away, and is appended again at the end.
            bool closedAndOpen = CheckIfClosedAndOpen();
            int startIdx = 0;
            dvec3 s = SegmentEndPointPair.Item1;
            // The bound is re-read each pass because the list shrinks; s carries the vertex kept
            // at the previous index as the line origin for the next test.
            for (int i = startIdx; i < this.InternalPoints.Count; i++)
                s = RemoveStraightPoints(s, i, delta);
            if (closedAndOpen)
                AddPoint(SegmentEndPointPair.Item1);
        }

        /// <summary>
        /// Uses exact equality rather than the tolerance used by the duplicate removal.
        /// </summary>
        private bool CheckIfClosedAndOpen()
        {
            int lastIdx = this.InternalPoints.Count - 1;
            dvec3? last = lastIdx < 0 ? null : (dvec3?)(this.InternalPoints[lastIdx]);
            bool closedAndOpen = last != null && (last == this.SegmentEndPointPair.Item1);
            if (closedAndOpen)
            {
                this.Points.RemoveAt(lastIdx);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Keeps only the farthest point of a collinear run: with s=(0,0) and points
        /// (1,0),(2,0),(3,0),(3,1), if the check accepts (2,0) and (3,0) but rejects (3,1), count
        /// is 2, the first two points go, and (3,0) is returned.
        /// </summary>
        private dvec3 RemoveStraightPoints(dvec3 s, int startIdx, double delta = 0.01)
        {
            int count = CountLinearPoints(s, startIdx, delta);
            for (int i = 0; i < count; i++)
            {
                InternalPoints.RemoveAt(startIdx);
            }
            return InternalPoints[startIdx];
        }

        /// <summary>
        /// lastPoint stays fixed at startIdx, so each later point is tested against the same line
        /// through s and that point.
        /// </summary>
        private int CountLinearPoints(dvec3 s, int startIdx, double delta)
        {
            int endIdx = this.InternalPoints.Count;
            dvec3 e;
            bool linearPoints;
            dvec3 lastPoint = this.InternalPoints[startIdx];
            int i = startIdx + 1;
            for (; i < endIdx; i++)
            {
                e = this.InternalPoints[i];
                linearPoints = Utils.CheckThreePointsOnLinearityWithDistance(s, lastPoint, e, delta);
                if (!linearPoints)
                {
                    break;
                }
            }
            // i stops at the first point the check rejects, or at the end; the points from
            // startIdx+1 up to but not including i are counted.
            int count = i - startIdx - 1;
            return count;
        }

        /// <summary>
        /// One curve per segment from the start point through every vertex, so PointCount vertices
        /// give PointCount curves.
        /// </summary>
        public override List<QuadraticCurveToMetafileCommand> CreateQuadraticCurves()
        {
            List<QuadraticCurveToMetafileCommand> list = new List<QuadraticCurveToMetafileCommand>();
            QuadraticCurveToMetafileCommand qCurve;
            dvec3 p1, p2;
            int idx = -1;
            for (; idx < PointCount - 1; idx++)
            {
                p1 = idx == -1 ? SegmentEndPointPair.Item1 : Points[idx];
                p2 = Points[idx + 1];
                qCurve = CreateQuadraticCurve(p1, p2);
                list.Add(qCurve);
            }
            return list;
        }

        private QuadraticCurveToMetafileCommand CreateQuadraticCurve(dvec3 s, dvec3 e)
        {
            QuadraticCurveToMetafileCommand curve = (QuadraticCurveToMetafileCommand)MetafileCommandFactory(typeof(QuadraticCurveToMetafileCommand));
            curve.SegmentEndPointPair = (s, e);
            // The control point at the segment midpoint makes the curve a straight line along the
            // segment.
            curve.ControlPoint = (s + e) / 2.0;
            curve.EndPoint = e;
            return curve;
        }

        /// <summary>
        /// Same segment walk as CreateQuadraticCurves, producing cubic curves.
        /// </summary>
        public override List<CubicCurveToMetafileCommand> CreateCubicCurves()
        {
            List<CubicCurveToMetafileCommand> list = new List<CubicCurveToMetafileCommand>();
            CubicCurveToMetafileCommand cubicCurve;
            dvec3 p1, p2;
            int idx = -1;
            for (; idx < PointCount - 1; idx++)
            {
                p1 = idx == -1 ? SegmentEndPointPair.Item1 : Points[idx];
                p2 = Points[idx + 1];
                cubicCurve = CreateCubicCurve(p1, p2);
                list.Add(cubicCurve);
            }
            return list;
        }

        private CubicCurveToMetafileCommand CreateCubicCurve(dvec3 s, dvec3 e)
        {
            CubicCurveToMetafileCommand curve = (CubicCurveToMetafileCommand)MetafileCommandFactory(typeof(CubicCurveToMetafileCommand));
            curve.SegmentEndPointPair = (s, e);
            // Control points at one and two thirds of the chord keep the cubic straight and evenly
            // parameterised.
            curve.FirstControlPoint = s + (e - s) / 3;
            curve.SecondControlPoint = s + 2 * (e - s) / 3;
            curve.EndPoint = e;
            return curve;
        }

        /// <summary>
        /// Fits one arc from the point at startIdx to endIdx; returns null when there are no points
        /// or no usable triple of points.
        /// </summary>
        public override ArcToMetafileCommand CreateArc(int startIdx = -1, int numberOfPoints = 0,
            double delta = 100)
        {
            ArcToMetafileCommand arc = (ArcToMetafileCommand)MetafileCommandFactory(typeof(ArcToMetafileCommand));
            // Example: 5 points, startIdx -1 and numberOfPoints 0 give 6, lastIdxForN 5 and endIdx
            // 4.
            numberOfPoints = 
                numberOfPoints > 0 && numberOfPoints <= Points.Count ? numberOfPoints : Points.Count + 1;
            int lastIdx = Points.Count - 1;
            int lastIdxForN = startIdx + numberOfPoints;
            int endIdx = lastIdxForN > lastIdx ? lastIdx : lastIdxForN;
            if (endIdx < 0) return null;
            // calculate s and e points
            dvec3 s = startIdx == -1 ? SegmentEndPointPair.Item1 : Points[startIdx];
            dvec3 e = Points[endIdx];
            dvec3 cpCoord = dvec3.Zero, p1, p2, p3;
            dvec3? nullableC;
            int k = 0;
            // Computed from the count before it is recounted below; in the example middleIdx is 2,
            // the vertex used to pick the arc direction.
            int middleIdx = startIdx + numberOfPoints / 2;
            dvec3 ipPoint = Points[middleIdx];
            // Recounts the points from startIdx to endIdx inclusive, 6 in the example.
            numberOfPoints = endIdx - startIdx + 1;
            // With fewer than three points there is no circle, so a half turn about the chord
            // midpoint is used.
            if (numberOfPoints < 3)
            {
                arc.CenterPoint = s + (e - s) / 2;
                arc.Angle = 3.1415926535897931;
                arc.SegmentEndPointPair = (s, e);
                arc.UpdateEndPoint(s);
                return arc;
            }
            // calculate average point center 
            for (int i = startIdx; i <= endIdx - 2; i++)
            {
                p1 = i == -1 ? SegmentEndPointPair.Item1 : Points[i];
                p2 = Points[i + 1];
                p3 = Points[i + 2];
                // Collinear triples have no circumcenter and are skipped rather than averaged.
                nullableC = CalcCircleCenter(p1, p2, p3);
                if (!nullableC.HasValue)
                    continue;
                cpCoord += nullableC.Value;
                k++;
            }
            if (k == 0) return null;
            nullableC = cpCoord / k;
            // calculate angle
            dvec3 c = nullableC.Value;
            dvec3 v1 = s - c;
            dvec3 v2 = e - c;
            // The cosine is clamped because rounding can push it just outside [-1, 1], where
            // Math.Acos returns NaN.
            double v = dvec3.Dot(v1, v2) / (v1.Length * v2.Length);
            if (v > 1) v = 1;
            if (v < -1) v = -1;
            double lAngle = Math.Acos(v);
            double invAngle = 2 * Math.PI - lAngle; 
            arc.CenterPoint = nullableC.Value;

            arc.SegmentEndPointPair = (s, e);
            // A center inside the polygon formed by the points means the arc goes the long way, so
            // the reflex angle is used.
            bool pInTri = IsPointInPolygon(nullableC.Value, startIdx, numberOfPoints);
            double phi = pInTri ? invAngle : lAngle;
            // Sets the sign by which half-angle midpoint lies nearer ipPoint.
            phi = CheckOnPhiAndMinusPhi(arc, ipPoint, phi);
            arc.Angle = phi;
            arc.UpdateEndPoint(s);
            double length = (e - s).Length;
            // A short chord with a near full turn counts as a closed circle and is not refined.
            bool shortPath = length < 5 && Math.Abs(arc.Angle) > 6;
            double dist = (arc.SegmentEndPointPair.Item2 - e).Length;
            // If the arc ends more than 1 unit from e, the point at half the angle becomes the
            // middle of a three-point arc, which replaces this one when it ends closer to e;
            // otherwise the full angle is restored.
            if (dist > 1 && !shortPath)
            {
                arc.Angle /= 2;
                arc.UpdateEndPoint(s);
                p1 = s;
                p2 = arc.SegmentEndPointPair.Item2;
                p3 = e;
                ArcToMetafileCommand tempArc = CreateArc(p1, p2, p3, pInTri);
                if (tempArc != null)
                {
                    double tempDist = (tempArc.SegmentEndPointPair.Item2 - e).Length;
                    if (tempDist < dist)
                        arc = tempArc;
                    else
                    {
                        arc.Angle = phi;
                        arc.UpdateEndPoint(s);
                    }
                }
            }
            return arc;
        }

        /// <summary>
        /// Even-odd test over the polygon of the points from startIdx, closed back to its last
        /// point; a point on an edge gives false.
        /// </summary>
        public bool IsPointInPolygon(dvec3 point, int startIdx = -1, int numOfPoints = 0)
        {
            List<dvec3> poly = new List<dvec3>();
            // With no count given and startIdx -1, the polygon covers the start point and every
            // vertex.
            numOfPoints = numOfPoints > 0 ? numOfPoints : Points.Count + 1;
            // Adding the last point first makes the first edge the closing edge back to the start.
            dvec3 lastPoint = Points[startIdx + numOfPoints - 1];
            poly.Add(lastPoint);
            for (int i = startIdx; i < startIdx + numOfPoints; i++)
            {
                dvec3 p = i == -1 ? SegmentEndPointPair.Item1 : Points[i];
                poly.Add(p);
            }
            // Each edge crossed by the ray flips the sign, so one crossing gives 1; a 0 from any
            // edge ends the walk.
            int side = -1;
            dvec3 p1, p2;
            for (int i = 0; i < poly.Count - 1; i++)
            {
                p1 = poly[i];
                p2 = poly[i + 1];
                side = side * CheckEdgePosition(p1, p2, point);
                if (side == 0)
                {
                    break;
                }
            }
            return side == 1;
        }

        /// <summary>
        /// Returns -1 when a ray from q toward +x crosses the edge, 0 when q lies on it and 1
        /// otherwise; only x and y are used.
        /// </summary>
        private int CheckEdgePosition(dvec3 p1, dvec3 p2, dvec3 q)
        {
            // A horizontal edge at q's height can only contain q, never be crossed.
            if (q.y == p1.y && p1.y == p2.y)
            {
                if (p1.x <= q.x && q.x <= p2.x || p2.x <= q.x && q.x <= p1.x)
                    return 0;
                else
                    return 1;
            }
            if (q.y == p1.y && q.x == p1.x)
                return 0;

            dvec3 tempP1 = p1;
            // Orders the ends so tempP1 is the lower one.
            if (tempP1.y > p2.y)
            {
                dvec3 tempP = tempP1;
                tempP1 = p2;
                p2 = tempP;
            }
            // The half-open height range counts a vertex shared by two edges only once.
            if (q.y <= tempP1.y || q.y > p2.y)
                return 1;
            // Cross product of the ends taken from q: for edge (0,0)-(0,2) and q=(-1,1) it is 2,
            // so q is left of the edge and the ray crosses it.
            double s = (tempP1.x - q.x) * (p2.y - q.y) - (tempP1.y - q.y) * (p2.x - q.x);
            if (s > 0)
                return -1;
            else if (s < 0)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Builds an arc from p1 through p2 to p3 about their circumcenter; null when the three are
        /// collinear.
        /// </summary>
        private ArcToMetafileCommand CreateArc(dvec3 p1, dvec3 p2, dvec3 p3, bool? isCInTriangle = null)
        {
            ArcToMetafileCommand arc = (ArcToMetafileCommand)MetafileCommandFactory(typeof(ArcToMetafileCommand));
            dvec3? nullableC = CalcCircleCenter(p1, p2, p3);
            if (!nullableC.HasValue)
                return null;
            dvec3 c = nullableC.Value;
            dvec3 v1 = p1 - c;
            dvec3 v2 = p3 - c;
            double div = dvec3.Dot(v1, v2) / (v1.Length * v2.Length);
            // A cosine at or beyond ±1 is taken as a full turn of 2π.
            double angle = div > -1 && div < 1 ?  Math.Acos(div) : 2 * Math.PI;
            // The caller's inside/outside answer is used when given; otherwise the triangle test
            // decides between the short and the reflex angle.
            isCInTriangle = isCInTriangle == null ? CheckIfPointIsInTriangle(p1, p2, p3, c) : isCInTriangle;
            arc.CenterPoint = c;
            arc.SegmentEndPointPair = (p1, p3);
            angle = (bool)isCInTriangle ? 2 * Math.PI - angle : angle;
            angle = CheckOnPhiAndMinusPhi(arc, angle);
            arc.Angle = angle;
            arc.UpdateEndPoint(p1);
            return arc;
        }

        /// <summary>
        /// Circumcenter in the plane of the three points as p1 + s·v1 + t·v2: for
        /// (0,0),(2,0),(0,2), div is 32, s and t are 0.5, and the center is (1,1).
        /// </summary>
        private dvec3? CalcCircleCenter(dvec3 p1, dvec3 p2, dvec3 p3)
        {
            dvec3 v1 = p2 - p1;
            dvec3 v2 = p3 - p1;
            double v1v1 = dvec3.Dot(v1, v1);
            double v2v2 = dvec3.Dot(v2, v2);
            double v1v2 = dvec3.Dot(v1, v2);
            double div = 2 * (v1v1 * v2v2 - v1v2 * v1v2);
            double invdiv = 1/div;
            double s = invdiv * v2v2 * (v1v1 - v1v2);
            double t = invdiv * v1v1 * (v2v2 - v1v2);
            // div is zero when the points are collinear or coincide, and then no center is
            // returned.
            dvec3? nullableC = div != 0 ? (dvec3?)(p1 + s * v1 + t * v2) : null;
            return nullableC;
        }

        /// <summary>
        /// Compares the triangle's Heron area with the sum of the three triangles that c forms with
        /// its sides; they match only when c is inside or on the triangle.
        /// </summary>
        private bool CheckIfPointIsInTriangle(dvec3 p1, dvec3 p2, dvec3 p3, dvec3 c)
        {
            double a = (p2 - p1).Length;
            double b = (p3 - p2).Length;
            double g = (p1 - p3).Length;
            double s = (a + b + g) / 2;
            double area = Math.Sqrt(s * (s - a) * (s - b) * (s - g));
            double ap = (c - p1).Length;
            double ag = (c - p2).Length;
            s = (a + ag + ap) / 2;
            double a1 = Math.Sqrt(s * (s - a) * (s - ag) * (s - ap));
            double bp = (c - p3).Length;
            s = (ag + b + bp) / 2;
            double a2 = Math.Sqrt(s * (s - ag) * (s - b) * (s - bp));
            s = (g + ap + bp) / 2;
            double a3 = Math.Sqrt(s * (s - ap) * (s - bp) * (s - g));
            double sumA = a1 + a2 + a3;
            // The fixed tolerance of 0.001 is absolute, not scaled to the triangle's size.
            bool pointIsInTriangle = Math.Abs(area - sumA) < 0.001;
            return pointIsInTriangle;
        }

        /// <summary>
        /// Tries +phi and -phi and keeps whichever ends nearer the arc's current end; the arc is
        /// left at -phi, and a tie also picks -phi.
        /// </summary>
        private double CheckOnPhiAndMinusPhi(ArcToMetafileCommand arc, double phi)
        {
            double dist, distm;
            dvec3 s = arc.SegmentEndPointPair.Item1;
            dvec3 e = arc.SegmentEndPointPair.Item2;
            arc.Angle = phi;
            arc.UpdateEndPoint(s);
            dist = (arc.SegmentEndPointPair.Item2 - e).Length;
            arc.Angle = -phi;
            arc.UpdateEndPoint(s);
            distm = (arc.SegmentEndPointPair.Item2 - e).Length;
            return dist < distm ? phi : -phi;
        }

        /// <summary>
        /// Same choice as above, but compares the arc's half-way point with a given point, which
        /// decides the direction of arcs whose two ends alone cannot.
        /// </summary>
        private double CheckOnPhiAndMinusPhi(ArcToMetafileCommand arc, dvec3 point, double phi)
        {
            double dist, distm;
            dvec3 s = arc.SegmentEndPointPair.Item1;
            arc.Angle = phi / 2;
            arc.UpdateEndPoint(s);
            dist = (arc.SegmentEndPointPair.Item2 - point).Length;
            arc.Angle = -phi / 2;
            arc.UpdateEndPoint(s);
            distm = (arc.SegmentEndPointPair.Item2 - point).Length;
            return dist < distm ? phi : -phi;
        }

        /// <summary>
        /// Points are copied, cleared and re-added with z set to 0, and both segment ends are
        /// flattened too.
        /// </summary>
        public override void SetZCoordsToZero()
        {
            dvec3 s = SegmentEndPointPair.Item1;
            dvec3 e = SegmentEndPointPair.Item2;
            List<dvec3> list = new List<dvec3>();
            dvec3 point;
            for (int i = 0; i < this.Points.Count; i++)
                list.Add(this.Points[i]);
            this.Points.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                point = list[i];
                point.z = 0;
                this.Points.Add(point);
            }
            s.z = e.z = 0;
            SegmentEndPointPair = (s, e);
        }

        /// <summary>
        /// Cuts the polyline at two vertex indices and converts the middle part to the requested
        /// type; the parts before and after stay polylines.
        /// </summary>
        public List<BaseMetafileCommand> SplitAndConvert(int startIdx, int endIdx, Type type)
        {
            List<BaseMetafileCommand> list = new List<BaseMetafileCommand>();

            PolyLineMetafileCommand polyLine0 = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            PolyLineMetafileCommand polyLine1 = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            PolyLineMetafileCommand polyLine2 = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            // Indices may be given in either order.
            if (startIdx > endIdx)
            {
                int temp = startIdx;
                startIdx = endIdx;
                endIdx = temp;
            }
            // Clamped to the range from the start point to the last vertex.
            startIdx = startIdx < -1 ? -1 : startIdx;
            endIdx = endIdx > Points.Count - 1 ? Points.Count - 1 : endIdx;
            // A span under one segment returns this command unchanged.
            if (endIdx - startIdx < 1)
                list.Add(this);
            else
            {
                polyLine0.SegmentEndPointPair = (SegmentEndPointPair.Item1, dvec3.Zero);
                // With startIdx -1 this part has no points and is not added. Example: 6 points
                // with indices 1 and 3 give Points[0..1], then Points[2..3] starting at Points[1],
                // then Points[4..5] starting at Points[3].
                for (int i = 0; i < startIdx + 1; i++)
                    polyLine0.AddPoint(Points[i]);
                if (polyLine0.Points.Count > 0)
                    list.Add(polyLine0);
                dvec3 s = startIdx == -1 ? SegmentEndPointPair.Item1 : Points[startIdx];
                dvec3 e = Points[endIdx];
                polyLine1.SegmentEndPointPair = (s, dvec3.Zero);
                for (int i = startIdx + 1; i <= endIdx; i++)
                    polyLine1.AddPoint(Points[i]);
                if (polyLine1.Points.Count > 0)
                {
                    if (type == typeof(ArcToMetafileCommand))
                    {
                        // A single segment is kept as a polyline, as is a run for which no arc
                        // fits.
                        if (polyLine1.Points.Count > 1)
                        {
                            ArcToMetafileCommand arc = polyLine1.CreateArc(-1);
                            if (arc != null)
                                list.Add(arc);
                            else
                                list.Add(polyLine1);
                        }
                        else
                            list.Add(polyLine1);
                    }
                    if (type == typeof(QuadraticCurveToMetafileCommand))
                    {
                        List<QuadraticCurveToMetafileCommand> cList = polyLine1.CreateQuadraticCurves();
                        foreach (QuadraticCurveToMetafileCommand qp in cList)
                            list.Add(qp);
                    }
                    if (type == typeof(CubicCurveToMetafileCommand))
                    {
                        List<CubicCurveToMetafileCommand> cList = polyLine1.CreateCubicCurves();
                        foreach (CubicCurveToMetafileCommand qp in cList)
                            list.Add(qp);
                    }
                }
                // The tail starts where the middle part ended.
                polyLine2.SegmentEndPointPair = (e, dvec3.Zero);
                for (int i = endIdx + 1; i < this.Points.Count; i++)
                    polyLine2.AddPoint(Points[i]);
                if (polyLine2.Points.Count > 0)
                    list.Add(polyLine2);
            }
            return list;
        }

        public PolyLineMetafileCommand CreateEmptyPolyline()
        {
            return (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
        }

        /// <summary>
        /// Splits at the middle vertex, working on a copy so this command's own points are not
        /// changed by the inserted midpoint.
        /// </summary>
        public override List<BaseMetafileCommand> SplitIntoTwo()
        {
            List<BaseMetafileCommand> list = new List<BaseMetafileCommand>();
            PolyLineMetafileCommand cmd0 = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            PolyLineMetafileCommand cmd1 = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            PolyLineMetafileCommand tempCmd = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            tempCmd.CopyFrom(this);
            int middleIdx, count = tempCmd.Points.Count;
            dvec3 middlePoint;
            // An odd count gets a midpoint inserted first: with 3 points M=(P0+P1)/2 goes in at
            // index 1, the parts become [P0, M] and [P1, P2], and M joins them; one point is
            // paired with the start point.
            if (count % 2 != 0)
            {
                if (count == 1)
                {
                    middlePoint = (SegmentEndPointPair.Item1 + tempCmd.Points[0]) / 2;
                    middleIdx = 0;
                }
                else
                {
                    middleIdx = count / 2;
                    middlePoint = (tempCmd.Points[middleIdx - 1] + tempCmd.Points[middleIdx]) / 2;
                }
                tempCmd.Points.Insert(middleIdx, middlePoint);
                count++;
            }
            // With an even count the first half ends at index count/2-1, and that vertex is where
            // the second half starts.
            middleIdx = count / 2 - 1;
            middlePoint = tempCmd.Points[middleIdx];
            cmd0.SegmentEndPointPair = (SegmentEndPointPair.Item1, middlePoint);
            for (int i = 0; i <= middleIdx; i++)
                cmd0.Points.Add(tempCmd.Points[i]);
            cmd1.SegmentEndPointPair = (middlePoint, tempCmd.SegmentEndPointPair.Item2);
            for (int i = middleIdx + 1; i < tempCmd.Points.Count; i++)
                cmd1.Points.Add(tempCmd.Points[i]);
            list.Add(cmd0);
            list.Add(cmd1);
            return list;
        }

        /// <summary>
        /// Splits after each index in indexList, each part ending at its index inclusive; the
        /// caller's list loses a leading -1.
        /// </summary>
        public List<PolyLineMetafileCommand> SplitIntoParts(List<int> indexList)
        {
            List<PolyLineMetafileCommand> list = new List<PolyLineMetafileCommand>();
            int startIdx = -1, endIdx, pointsCount;
            dvec3 lastPoint = dvec3.Zero;
            if (indexList[0] == -1)
                indexList.RemoveAt(0);
            for (int i = 0; i < indexList.Count; i++)
            {
                endIdx = indexList[i];
                PolyLineMetafileCommand polyLine = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
                // The first part starts at the start point, later ones at the last vertex of the
                // previous part, so the parts stay connected.
                polyLine.SegmentEndPointPair = i == 0 ? (SegmentEndPointPair.Item1, dvec3.Zero) : (lastPoint, dvec3.Zero);
                startIdx++;
                for (int j = startIdx; j <= endIdx; j++)
                {
                    lastPoint = Points[j];
                    polyLine.Points.Add(lastPoint);
                }
                list.Add(polyLine);
                startIdx = endIdx;
            }
            // Example: 6 points and indices [1, 3] give Points[0..1], Points[2..3] starting at
            // Points[1], and this tail, Points[4..5] starting at Points[3].
            if (startIdx < Points.Count - 1)
            {
                PolyLineMetafileCommand polyLine = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
                polyLine.SegmentEndPointPair = (lastPoint, dvec3.Zero);
                startIdx++;
                for (int i = startIdx; i < Points.Count; i++)
                {
                    lastPoint = Points[i];
                    polyLine.Points.Add(lastPoint);
                }
                list.Add(polyLine);
            }
            return list;
        }

        /// <summary>
        /// Inserts the midpoint before every vertex in place, walking backwards so earlier indices
        /// stay valid: with start S and [A, B] the result is [(S+A)/2, A, (A+B)/2, B].
        /// </summary>
        public PolyLineMetafileCommand DoublePoints()
        {
            dvec3 p, midP, tempP;
            for (int i = Points.Count - 1; i >= 0; i--)
            {
                p = Points[i];
                tempP = i == 0 ? SegmentEndPointPair.Item1 : Points[i - 1];
                midP = (p + tempP) / 2;
                Points.Insert(i, midP);
            }
            return this;
        }

        /// <summary>
        /// Returns a new polyline with the same ends and points, its end recomputed from the start
        /// point.
        /// </summary>
        public override PolyLineMetafileCommand CreatePolyline(int a = 500, double dummy = 100.0)
        {
            PolyLineMetafileCommand polyline = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
            polyline.SegmentEndPointPair = (SegmentEndPointPair.Item1, SegmentEndPointPair.Item2);
            polyline.AddPoints(Points);
            polyline.UpdateEndPoint(SegmentEndPointPair.Item1);
            return polyline;
        }

        /// <summary>
        /// Splits a run into consecutive arcs where points follow a circle, with single straight
        /// segments between them; null when the run has fewer than three points, start point
        /// included.
        /// </summary>
        public List<BaseMetafileCommand> CreateArcs(int startIdx = -1, int numberOfPoints = 0,
            double delta = 100.0, double maxPhi = 0.30)
        {
            List<BaseMetafileCommand> list = new List<BaseMetafileCommand>();
            numberOfPoints = numberOfPoints > 0 ? numberOfPoints : Points.Count + 1;
            int lastIdx = Points.Count - 1;
            int lastIdxForN = startIdx + numberOfPoints;
            int endIdx = lastIdxForN > lastIdx ? lastIdx : lastIdxForN;
            if (endIdx < 0) return null;
            numberOfPoints = endIdx - startIdx + 1;
            if (numberOfPoints < 3) return null;
            // Holding Left Ctrl (WPF keyboard state) rounds all coordinates to 3 decimals in place
            // before fitting.
            bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl);
            if (ctrlDown) Round(3);
            int idx = startIdx;
            int tempIdx = idx;
            while (idx < numberOfPoints - 2)
            {
                ArcToMetafileCommand arc = CreateNextArc(startIdx, numberOfPoints, delta, maxPhi, ref idx);
                if (arc == null)
                {
                    // When no arc is found and idx did not move, one straight segment is emitted
                    // so the loop advances by a point.
                    if (idx == tempIdx)
                    {
                        if (idx + 1 < Points.Count)
                        {
                            PolyLineMetafileCommand pc = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
                            dvec3 s = idx == -1 ? SegmentEndPointPair.Item1 : Points[idx];
                            pc.SegmentEndPointPair = (s, Points[++idx]);
                            pc.Points.Add(Points[idx]);
                            list.Add(pc);
                        }
                    }
                }
                else
                {
                    list.Add(arc);
                }
                // The next arc search starts at the last point used.
                startIdx = tempIdx = idx;
            }
            return list;
        }

        /// <summary>
        /// Fits a circle to the first three points from startIdx, extends it over each next point
        /// that stays on that circle, and sets lastUsedIdx to the last point taken.
        /// </summary>
        private ArcToMetafileCommand CreateNextArc(int startIdx, int numberOfPoints, double delta, double maxPhi, ref int lastUsedIdx)
        {
            int rPointsLength = Points.Count - startIdx;
            dvec3 pLast, pNext, pIter;
            dvec3? c;
            int i = startIdx;

            if (rPointsLength < 3)
                return null;
            pLast = i == -1 ? SegmentEndPointPair.Item1 : Points[i];
            pNext = Points[++i];
            pIter = Points[++i];
            c = CalcCircleCenter(pLast, pNext, pIter);
            if (!c.HasValue)
                return null;
            double r = (pLast - c.Value).Length;
            double d1 = (pNext - pLast).Length;
            double d2 = (pIter - pLast).Length;
            // Half the central angle of each chord: r=100 with a 20-unit chord gives asin(0.1),
            // about 0.1002 rad, within the default maxPhi of 0.30.
            double s1 = d1 / 2 / r;
            double s2 = d2 / 2 / r;
            double phi1 = Math.Asin(s1);
            double phi2 = Math.Asin(s2);
            // NaN comes from a chord longer than the diameter; too wide a step also rejects the
            // arc.
            if (double.IsNaN(phi1) || double.IsNaN(phi2) || phi1 > maxPhi || phi2 > maxPhi)
                return null;
            lastUsedIdx = i++;
            pLast = pIter;
            // Each point is tested against the fixed first circle, not a refitted one.
            while (i < numberOfPoints - 1)
            {
                pNext = Points[i];
                bool isOnCircle = CheckIfOnCircle(c.Value, pLast, pNext, r, delta, maxPhi);
                if (isOnCircle)
                {
                    lastUsedIdx = i++;
                    pLast = pNext;
                    continue;
                }
                else
                {
                    break;
                }
            }
            // Gives CreateArc a span whose end is exactly lastUsedIdx.
            numberOfPoints = lastUsedIdx - startIdx;
            return CreateArc(startIdx, numberOfPoints, delta);
        }

        /// <summary>
        /// Accepts pNext when its distance from c is within delta of r and the angle at c between
        /// it and pLast, by the law of cosines, is at most maxPhi.
        /// </summary>
        private bool CheckIfOnCircle(dvec3 c, dvec3 pLast, dvec3 pNext, double r, double delta, double maxPhi)
        {
            double distance = (pNext - pLast).Length;
            double nextDist = (pNext - c).Length;
            double phi = Math.Acos((r * r + nextDist * nextDist - distance * distance) / (2 * r * nextDist));
            if (Math.Abs(nextDist - r) > delta || Math.Abs(phi) > maxPhi)
                return false;
            return true;
        }

        /// <summary>
        /// Math.Round defaults to rounding halves to even; the segment ends are rounded as well as
        /// the points.
        /// </summary>
        private void Round(int digits)
        {
            dvec3 p;
            for (int i = 0; i < this.Points.Count; i++)
            {
                p = this.Points[i];
                p.x = Math.Round(p.x, digits);
                p.y = Math.Round(p.y, digits);
                p.z = Math.Round(p.z, digits);
                this.Points[i] = p;
            }
            dvec3 s = this.SegmentEndPointPair.Item1;
            dvec3 e = this.SegmentEndPointPair.Item2;
            s.x = Math.Round(s.x, digits);
            s.y = Math.Round(s.y, digits);
            s.z = Math.Round(s.z, digits);
            e.x = Math.Round(e.x, digits);
            e.y = Math.Round(e.y, digits);
            e.z = Math.Round(e.z, digits);
            this.SegmentEndPointPair = (s, e);
        }

        /// <summary>
        /// Splits at a path length measured after applying transformation; within epsilon of a
        /// vertex the cut falls on that vertex, and if the path is too short the result is (this,
        /// null).
        /// </summary>
        protected override (BaseMetafileCommand, BaseMetafileCommand) DoSplitByLength(double length, dmat4 transformation)
        {
            double epsilon = 1.0;
            var points = Points.ToList();
            points.Insert(0, this.SegmentEndPointPair.Item1);
            double totalLength = 0;
            double lastLength = length;

            for (int i = 1; i < points.Count; i++)
            {
                // w=0 makes the segment a direction, so only the linear part of the matrix scales
                // its length and translation is ignored.
                var currentLength = (transformation * new dvec4(points[i] - points[i - 1], 0)).xyz.Length;
                totalLength += currentLength;
                // lastLength keeps the distance still left to cover when the next segment begins.
                if (totalLength < length - epsilon)
                    lastLength = length - totalLength;
                else
                {
                    var polyLine1 = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
                    var polyLine2 = (PolyLineMetafileCommand)MetafileCommandFactory(typeof(PolyLineMetafileCommand));
                    if (Math.Abs(totalLength - length) >= epsilon)
                    {
                        polyLine1.AddPoints(points.Skip(1).Take(i - 1));
                        polyLine2.AddPoints(points.Skip(i));
                        // Example: start (0,0), points (10,0),(20,0), identity and length 15 leave
                        // lastLength 5 at the second segment, giving (15,0); the fraction holds in
                        // untransformed space because the mapping is linear.
                        var newPoint = points[i - 1] + (lastLength / currentLength) * (points[i] - points[i - 1]);
                        polyLine1.AddPoint(newPoint);
                    }
                    else
                    {
                        // The cut lands within epsilon of point i, so it ends the first part and
                        // no new point is made.
                        polyLine1.AddPoints(points.Skip(1).Take(i));
                        polyLine2.AddPoints(points.Skip(i + 1));
                    }
                    // The second part starts where the first ends, so the two stay joined.
                    polyLine1.UpdateEndPoint(this.SegmentEndPointPair.Item1);
                    polyLine2.UpdateEndPoint(polyLine1.SegmentEndPointPair.Item2);
                    return (polyLine1, polyLine2);
                }
            }
            return (this, null);
        }
    }
}
