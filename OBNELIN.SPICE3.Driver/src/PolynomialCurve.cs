/*
 * Evaluates a polynomial with 3D vector coefficients and keeps a linked list of sampled points
 * built from pooled nodes. SetPolynomial stores the coefficients and links only the two endpoints.
 * Sample replaces the interior with points at equal steps of t and updates the count, length and
 * headings. EnumerateEquidistantPoints walks that list and yields points roughly a given distance
 * apart, interpolating extra nodes from the top of the same pool and freeing them again. The
 * indexer reads the pool by position, so it depends on SetPolynomial and Sample leaving pool order
 * equal to list order.
 */
using OBNELIN.SPICE3.Utils;
using System;
using System.Collections;
using System.Collections.Generic;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// A polynomial equation in t representing a Cartesian curve in a 3D XYZ space.
    /// 
    /// The curve point at t is C0 + C1*t + C2*t^2 + ... + Cn*t^n,
    /// where the coefficients C0..Cn are 3D vectors.
    /// </summary>
    public class PolynomialCurve : IReadOnlyList<PolynomialCurve.Point>
    {
        /// <summary>
        /// Squared distance below which two nodes count as the same point; at 1e-300, only
        /// coincident or nearly coincident points qualify.
        /// </summary>
        public const double DefaultSamePointEpsilonSquare = 1e-300;
        /// <summary>
        /// Default slack, in distance units, for how far an enumerated point may miss the requested
        /// spacing.
        /// </summary>
        public const double DefaultEnumerationTolerance = 0.25;

        public struct Point
        {
            public readonly double T;
            public readonly Point3D Coordinates;

            public Point(double t, Point3D coordinates)
            {
                T = t;
                Coordinates = coordinates;
            }
            public override string ToString()
            {
                return $"{T}, {Coordinates}";
            }

            public string ToString(string separator)
            {
                // Joins T, X, Y and Z with the separator, so ";" gives text such as "0.5;1;2;3".
                return string.Join<double>(separator, Fields);
            }

            private double[] Fields { get { return new double[] { T, Coordinates.X, Coordinates.Y, Coordinates.Z }; } }
        }

        /// <summary>
        /// Holds one sampled point and its link to the next node, and caches the vector, length and
        /// inverse length of that segment so that distance walks avoid repeated square roots.
        /// </summary>
        protected class Node : IEnumerable<Point>
        {
            public Point Point { get; private set; }
            public double T { get { return Point.T; } }
            public Point3D Coordinates { get { return Point.Coordinates; } }
            private Point3D? _Heading = null;
            public Point3D? Heading { get { return _Heading; } }

            public double DistanceToNextInverse { get; private set; } = double.PositiveInfinity;
            public double DistanceToNext { get; private set; } = 0;

            public Node Previous { get; private set; } = null;
            private Node _Next = null;
            /// <summary>
            /// Setting Next uses the default same-point epsilon and also points the new node's
            /// Previous back at this node.
            /// </summary>
            public Node Next { get { return _Next; } set { TryConnectNextAndPrevious(value);  } }

            public bool TryConnectNextAndPrevious(Node next, double distanceEpsilonSquare = DefaultSamePointEpsilonSquare)
            {
                // Previous is set on the new node only; the old Next keeps its Previous.
                if (next != null) { next.Previous = this; }
                return TryConnectNext(next, distanceEpsilonSquare);
            }

            /// <summary>
            /// Links next and caches the segment. A segment shorter than
            /// sqrt(distanceEpsilonSquare) still links, but keeps no heading, an infinite inverse
            /// length and a zero length, and the method returns false. Example: a step of (3, 4, 0)
            /// gives squared length 25, inverse 0.2 and length 0.2 * 25 = 5.
            /// </summary>
            public bool TryConnectNext(Node next, double distanceEpsilonSquare)
            {
                _Next = next;

                if (next != null)
                {
                    var heading = _Next.Coordinates - Coordinates;
                    var distSqr = heading.MagnitudeSquared;
                    if (distSqr >= distanceEpsilonSquare)
                    {
                        _Heading = heading;
                        DistanceToNextInverse = FastMath.InvSqrt(distSqr);
                        // Gets the length as inverse square root times squared length, reusing the
                        // single InvSqrt result.
                        DistanceToNext = DistanceToNextInverse * distSqr;
                        return true;
                    }
                }

                _Heading = null;
                DistanceToNextInverse = double.PositiveInfinity;
                DistanceToNext = 0;
                return false;
            }

            /// <summary>
            /// Reused pool nodes come back through here, so any Previous, Next and heading left
            /// from their last use are cleared. Assigning Next through its setter recomputes the
            /// heading when a next node is given.
            /// </summary>
            public Node Reset(Point point, Node next = null)
            {
                Point = point;
                Previous = null;
                Next = next;
                return this;
            }

            public override string ToString()
            {
                if (Next != null)
                {
                    return $"{Point} -> {Next?.T}";
                }
                return $"{Point} -> (End)";
            }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

            public IEnumerator<Point> GetEnumerator()
            {
                return new Enumerator(this);
            }

            public struct Enumerator : IEnumerator<Point>
            {
                private Node _Start, _Current;

                public Point Current { get { return _Current.Point; } }
                object IEnumerator.Current { get { return Current; } }

                public Enumerator(Node start)
                {
                    _Start = start;
                    _Current = null;
                }

                public void Dispose() { }

                /// <summary>
                /// The first call yields the start node itself; later calls follow Next until it is
                /// null.
                /// </summary>
                public bool MoveNext()
                {
                    if (_Current == null)
                    {
                        _Current = _Start;
                        return true;
                    }
                    return (_Current = _Current.Next) != null;
                }
                public void Reset() { _Current = null; }
            }
        }

        /// <summary>
        /// Describes an equidistant walk; each GetEnumerator call starts a fresh walk over Parent's
        /// current samples.
        /// </summary>
        public struct EquidistantEnumerable : IEnumerable<PolynomialCurve.Point>
        {
            public PolynomialCurve Parent { get; set; }
            public double Distance { get; set; }
            public double Tolerance { get; set; }

            IEnumerator<Point> IEnumerable<Point>.GetEnumerator()
            {
                return new Enumerator(this);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new Enumerator(this);
            }
            /// <summary>
            /// This overload returns the struct type, so foreach can run without boxing the
            /// enumerator.
            /// </summary>
            public Enumerator GetEnumerator()
            {
                return new Enumerator(this);
            }
            /// <summary>
            /// Adds nodes to the curve, with an equidistant (delta T) between the added/existing nodes.
            /// 
            /// Assumes that the curve is already sampled and there is at least 2 points,  (pivotIndex+1 is the segment
            /// we're interested in)
            /// </summary>
            public struct Enumerator : IEnumerator<Point>
            {
                private readonly PolynomialCurve parent;
                private readonly PreAllocatePool<Node> nodePool;
                /// <summary>
                /// Pool index where this walk's temporary nodes begin; the nodes below it belong to
                /// the curve.
                /// </summary>
                private readonly int tempNodesStartIndex;

                private readonly double distance, tolerance;

                private readonly double toleranceSquare;

                private readonly double negTolerance;

                /// <summary>
                /// head is the latest curve node reached. pivot is the node that distances are
                /// measured from: head, a temporary copy of head, or a temporary node computed
                /// after it.
                /// </summary>
                private Node head;


                private Node pivot;

                /// <summary>
                /// Distance still to cover from pivot before the next point is yielded.
                /// </summary>
                private double pivotDistanceToTarget;

                public Point Current { get { return _Current.Point; } }
                object IEnumerator.Current { get { return Current; } }

                private Node _Current;
                public Enumerator(PolynomialCurve.EquidistantEnumerable enumerable)
                {
                    parent = enumerable.Parent;
                    nodePool = parent._NodePool;
                    // Temporaries go above the nodes already requested, and Clear drops any
                    // leftovers above that mark.
                    tempNodesStartIndex = nodePool.RequestedCount;
                    nodePool.Clear(tempNodesStartIndex);

                    distance = enumerable.Distance;
                    tolerance = enumerable.Tolerance;
                    negTolerance = -tolerance;
                    toleranceSquare = tolerance * tolerance;

                    head = pivot = parent._FirstNode;
                    pivotDistanceToTarget = distance;
                    _Current = null;
                }

                public void Dispose()
                {
                    head = null;
                    pivot = null;
                    _Current = null;
                    nodePool.Clear(tempNodesStartIndex);
                }

                public bool MoveNext()
                {
                    // Once the last point has been yielded, the walk stays finished.
                    if (pivot == null) { _Current = null; return false; }

                    Node testNode;
                    while (true)
                    {
                        testNode = pivot.Next;
                        if (testNode == null)
                        {
                            // Past the final segment: free the temporaries and yield the curve's
                            // last point once, unless the previous step already yielded it.
                            pivot = null;
                            nodePool.Clear(tempNodesStartIndex); 
                            var lastNode = parent._LastNode;
                            if (_Current != lastNode) { _Current = lastNode; return true; }
                            _Current = null;
                            return false;
                        }

                        // d is the distance left after this segment. Example: distance 10,
                        // tolerance 0.25 and a segment of length 4 give d = 6, so the pivot moves
                        // on with 6 to go; a following segment of length 8 gives d = -2, so a
                        // point is interpolated.
                        var d = pivotDistanceToTarget - pivot.DistanceToNext;

                        // The segment ends short of the target, so move along it and keep the
                        // leftover distance.
                        if (d > tolerance)
                        {
                            AdvancePivotTo(testNode);
                            pivotDistanceToTarget = d;
                            continue;
                        }
                        else if (d < negTolerance)
                        {
                            // Places the new point by linear interpolation in t along the chord
                            // fraction: 6 / 8 = 0.75 of T 0.2 to 0.3 gives T 0.275. The arc can
                            // differ from the chord, so the loop measures again.
                            var t0t1Frac = pivotDistanceToTarget * pivot.DistanceToNextInverse;
                            var t1minust0 = testNode.T - pivot.T;
                            var newNodeT = pivot.T + t1minust0 * t0t1Frac;
                            var newNode = parent.ComputeNode(newNodeT);
                            // A curve node is first copied into a temporary, so relinking never
                            // changes the sampled list's own links or headings.
                            if (pivot == head)
                            {
                                pivot = nodePool.GetOrAdd().Reset(pivot.Point);
                            }
                            // Uses & rather than && so both links are made even if the first
                            // fails. If both segments exceed the tolerance, the loop measures
                            // again from the pivot. If either is within tolerance, the new node is
                            // close enough and is yielded.
                            if (pivot.TryConnectNextAndPrevious(newNode, toleranceSquare)
                                & newNode.TryConnectNext(testNode, toleranceSquare))
                            {
                                testNode = null;
                                // Continue as usual with the distanceToTarget
                            }
                            else
                            {
                                testNode = newNode;
                            }
                        }
                        if (testNode != null) { break; }
                    }

                    // The yielded node becomes the pivot, and the full distance starts again from
                    // it.
                    AdvancePivotTo(_Current = testNode);
                    pivotDistanceToTarget = distance;

                    return true;
                }

                /// <summary>
                /// Reaching head.Next puts the walk back on a curve node, so all temporaries can be
                /// freed at once; no freeing is needed when the pivot was head itself.
                /// </summary>
                private void AdvancePivotTo(Node node)
                {
                    if (node == head.Next)
                    {
                        if (pivot != head) { nodePool.Clear(tempNodesStartIndex); }
                        pivot = head = node;
                    }
                    else
                    {
                        int i;
                        // The || short-circuits, so i keeps the first index that matched. A pivot
                        // at either end of the temporary range is handed to RecycleAt, so
                        // temporaries don't pile up along a long segment.
                        if (pivot == nodePool[i = tempNodesStartIndex] 
                         || pivot == nodePool[i = nodePool.RequestedCount - 1])
                        {
                            nodePool.RecycleAt(i);
                        }
                        pivot = node;
                    }
                }

                /// <summary>
                /// A fresh walk needs a new enumerator from GetEnumerator.
                /// </summary>
                public void Reset() { throw new NotSupportedException(); }
            }
        }
        #region Fields
        /// <summary>
        /// Entries of _PolyCoefficients above _PolyOrder may hold values from an earlier
        /// polynomial; evaluation stops at _PolyOrder.
        /// </summary>
        protected int _PolyOrder = 0;
        protected readonly Point3D[] _PolyCoefficients;
        public int PolynomialOrder { get { return _PolyOrder; } }

        /// <summary>
        /// Holds the first node at index 0, the sampled nodes in list order with the last at the
        /// end, and then any temporary nodes from enumeration.
        /// </summary>
        protected readonly PreAllocatePool<Node> _NodePool;

        protected double _CurveLength = 0;
        public double CurveLength { get { return _CurveLength; } }

        protected int _SampleCount = 0;
        public int Count { get { return _SampleCount; } }
        public Point First { get { return _FirstNode.Point; } }
        public Point Last { get { return _LastNode.Point; } }

        protected Node _FirstNode = null, _LastNode = null;

        /// <summary>
        /// SetPolynomial sets these to the first-to-last direction, and Sample recomputes them from
        /// its segments.
        /// </summary>
        protected Point3D? _EntryHeading, _ExitHeading;

        public Point3D? EntryHeading { get { return _EntryHeading; } }
        public Point3D? ExitHeading { get { return _ExitHeading; } }

        public Point this[int index]
        {
            get
            {
                // Reads the pool by position, which works because pool order matches list order.
                if (index >= Count) { throw new ArgumentOutOfRangeException("index"); }
                return _NodePool[index].Point;
            }
        }
        #endregion Fields
        #region Constructors and Setters
        public unsafe PolynomialCurve(Point3D[] coefficients, int? nodeCapacity = null, int preAllocateNodes = 0) : this (coefficients.Length - 1, nodeCapacity, preAllocateNodes)
        {
            fixed (Point3D* coeff = coefficients)
            {
                // Every coefficient is used, and t spans 0 to 1.
                SetPolynomial(coefficients.Length - 1, coeff, 0.0, 1.0);
            }
        }

        protected PolynomialCurve(int maxOrder, int? nodeCapacity = null, int preAllocateNodes = 0)
        {
            // Coefficient storage is sized once for maxOrder, so a later polynomial set on this
            // curve can't be of higher order.
            _NodePool = PreAllocatePool.Create<Node>(nodeCapacity, preAllocateNodes);
            _PolyCoefficients = new Point3D[maxOrder + 1];
        }

        public virtual void Clear()
        {
            _PolyOrder = 0;
            _CurveLength = 0;
            _SampleCount = 0;
            _FirstNode = null;
            _LastNode = null;
            _EntryHeading = null;
            _ExitHeading = null;
            // After Clear there is no first node, so First, Last, enumeration and Sample need
            // SetPolynomial again.
            _NodePool.Clear();
        }
        #endregion Constructors and Setters

        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<Point> GetEnumerator()
        {
            // Follows node links from the first node, so a polynomial must already be set.
            return _FirstNode.GetEnumerator();
        }
        #endregion IEnumerable
        protected unsafe void SetPolynomial(int order, Point3D* coefficients, double tFirst = 0.0, double tLast = 1.0, Point3D? first = null, Point3D? last = null)
        {
            // Clearing the pool first puts the first node at index 0 and the last at index 1,
            // matching the indexer.
            _NodePool.Clear();
            _PolyOrder = order;

            for (int i = 0; i <= order; i++) { _PolyCoefficients[i] = coefficients[i]; }

            // Endpoints that are given are used as they stand, so the ends match exact points;
            // otherwise the polynomial is evaluated at tFirst and tLast.
            _FirstNode = _NodePool.GetOrAdd().Reset(first != null ? new Point(tFirst, first.Value) : Compute(tFirst));

            _FirstNode.Next = _LastNode = _NodePool.GetOrAdd().Reset(last != null ? new Point(tLast, last.Value) : Compute(tLast));

            // With only two nodes, both headings are the chord direction and the length is the
            // chord: (0,0,0) to (3,4,0) gives 5.
            _EntryHeading = _ExitHeading = _FirstNode.Heading;

            _SampleCount = 2;
            _CurveLength = _FirstNode.DistanceToNext;
        }

        private static Point3D[] Differentiate(Point3D[] coefficients)
        {
            // Derivative coefficient k is (k + 1) * c[k + 1], so [c0, c1, c2] becomes [c1, 2*c2].
            var resultOrder = coefficients.Length - 1;
            var newCoefficients = new Point3D[resultOrder];
            for (; resultOrder > 0; resultOrder--)
            {
                newCoefficients[resultOrder - 1] = resultOrder * coefficients[resultOrder];
            }
            return newCoefficients;
        }

        public void Sample(double deltaT)
        {
            // Rejects steps at or below the smallest positive double and steps of 1 or more.
            if (deltaT <= double.Epsilon || deltaT >= 1.0)
            {
                throw new ArgumentOutOfRangeException("deltaT", "deltaT must be between 0 and 1 exclusively.");
            }

            // Headings are recomputed from the new samples; the count starts at 2 for the kept
            // first node and the re-added last node.
            _EntryHeading = null;
            _ExitHeading = null;
            _SampleCount = 2;

            var currentNode = _FirstNode;
            double sampledCurveLength = 0;

            // t starts at 0 and stops before 1, whatever tFirst and tLast SetPolynomial was given.
            // Example: deltaT 0.25 adds nodes at 0.25, 0.5 and 0.75, giving Count 5.
            double t = 0.0;
            // Every node after the first is returned to the pool, and the last point is re-added
            // at the end, so the samples stay in pool order.
            var lastPoint = _LastNode.Point;
            _NodePool.Clear(1);
            _LastNode = null;
            while (true)
            {
                t += deltaT;

                if (t >= 1.0) { break; }

                // Nodes are taken from the pool in t order, which keeps the pool aligned with the
                // list.
                var tNode = ComputeNode(t);

                var connected = currentNode.TryConnectNextAndPrevious(tNode);

                if (connected)
                {
                    ++_SampleCount;
                    sampledCurveLength += currentNode.DistanceToNext;
                    if (_EntryHeading == null)
                    {
                        _EntryHeading = currentNode.Heading;
                    }
                    currentNode = tNode;
                }
                else // It is closer to 0 or 1 ends. Better take the actual endpoints.
                {
                    // The rejected node is the one just taken, so dropping the last pool entry
                    // removes exactly it. currentNode stays, and its link is overwritten on the
                    // next pass.
                    _NodePool.RecycleLast();
                }
            }


            // Re-adds the saved last point as the final pool node and adds its segment to the
            // length.
            currentNode.Next = _LastNode = _NodePool.GetOrAdd().Reset(lastPoint);
            _CurveLength = sampledCurveLength + currentNode.DistanceToNext;

            var exitHeadingNode = currentNode;
            // This finds the last segment that has a heading. A fully degenerate curve has none
            // and leaves the exit heading null.
            while (exitHeadingNode != null && exitHeadingNode.Heading == null)
            {
                exitHeadingNode = exitHeadingNode.Previous;
            }
            _ExitHeading = exitHeadingNode?.Heading;
        }

        /// <summary>
        /// Evaluates a coefficient array of any length, using every entry.
        /// </summary>
        public static Point3D Compute(Point3D[] coefficients, double t)
        {
            return Compute(coefficients.Length - 1, coefficients, t);
        }

        private static Point3D Compute(int order, Point3D[] coefficients, double t)
        {
            // Sums each coefficient times a running power of t: [c0, c1, c2] at t = 0.5 gives c0 +
            // 0.5*c1 + 0.25*c2.
            Point3D result = coefficients[0];
            var tn = t;
            for (int i = 1; i <= order; i++)
            {
                result += coefficients[i] * tn;
                tn *= t;
            }
            return result;
        }

        public Point Compute(double t)
        {
            // Passes _PolyOrder so that only the current polynomial's coefficients are used.
            return new Point(t, Compute(_PolyOrder, _PolyCoefficients, t));
        }

        private Node ComputeNode(double t)
        {
            // Each call takes another node from the pool, so the call order sets the node's pool
            // index.
            return _NodePool.GetOrAdd().Reset(Compute(t));
        }

        /// <summary>
        /// Nothing is computed until enumeration starts; tolerance uses the same distance units as
        /// distance.
        /// </summary>
        public EquidistantEnumerable EnumerateEquidistantPoints(double distance, double tolerance = DefaultEnumerationTolerance)
        {
            return new EquidistantEnumerable
            {
                Parent = this,
                Distance = distance,
                Tolerance = tolerance
            };
        }
    }
}
