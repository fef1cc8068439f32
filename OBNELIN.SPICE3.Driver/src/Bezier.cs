using OBNELIN.SPICE3.Utils;
using System;
using System.Text;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Represents a Bezier curve.
    /// </summary>
    public class Bezier : PolynomialCurve
    {
        public const int MaxSupportedBezierOrder = 3;

        public readonly Point3D[] P;

        /// <value>
        /// Bezier curve starting point.
        /// Equal to P[0].
        /// </value>
        public Point3D Start { get { return P[0]; } }

        /// <value>
        /// Bezier curve target point.
        /// Equal to P[BezierOrder].
        /// </value>
        public Point3D Target { get { return P[BezierOrder]; } }


        public int BezierOrder { get { return _PolyOrder; } }

        /// <value>
        /// The shortest possible CurveLength value between P[BezierOrder] and P[0].
        /// Mathematically equal to the Euclidean distance between P[0] and P[BezierOrder].
        /// </value>
        public double ChordLength { get; private set; }


        /// <value>
        /// The longest possible CurveLength value between P[BezierOrder] and P[0].
        /// Mathematically equal to the sum of the Euclidean distances between the previous and the next point,
        /// considering each control point as an edge point.
        /// </value>
        public double EdgeLength { get; private set; }


        /// <summary>
        /// Order is the control-point count minus one, so at least one point is required; the
        /// private constructor sizes P and the coefficient array to this order before Set fills
        /// them.
        /// </summary>
        public Bezier(params Point3D[] controlPoints) : this(controlPoints.Length - 1)
        {
            unsafe
            {
                // Pinning lets the array share the pointer-based Set path used by the stackalloc
                // overloads.
                fixed (Point3D* p = controlPoints)
                {
                    Set(controlPoints.Length - 1, p);
                }
            }
        }

        /// <summary>
        /// Sizes the arrays for maxOrder so Set can later be called with any order up to it without
        /// reallocating; the node pool is allocated up front here.
        /// </summary>
        public static Bezier CreatePreAllocated(int maxOrder = MaxSupportedBezierOrder)
        {
            var bezier = new Bezier(maxOrder);
            bezier._NodePool.Allocate();
            return bezier;
        }

        /// <summary>
        /// Node capacity grows with order: 8 &lt;&lt; (maxOrder + 1), e.g. 64 nodes for order 2 and
        /// 128 for order 3.
        /// </summary>
        private Bezier(int maxOrder) : base(maxOrder, nodeCapacity: 8 << (maxOrder + 1), preAllocateNodes: 0) { P = new Point3D[maxOrder + 1]; }

        public unsafe void Set(Point3D start, Point3D p1, Point3D target)
        {
            var pBegin = stackalloc Point3D[3] { start, p1, target };
            Set(2, pBegin);
        }

        public unsafe void Set(Point3D start, Point3D p1, Point3D p2, Point3D target)
        {
            var pBegin = stackalloc Point3D[4] { start, p1, p2, target };
            Set(3, pBegin);
        }

        /// <summary>
        /// Order must not exceed the order P was sized for, and ControlPointFactors only covers up
        /// to MaxSupportedBezierOrder.
        /// </summary>
        private unsafe void Set(int order, Point3D* controlPoints)
        {
            EdgeLength = 0;
            int i = 0;
            P[0] = *controlPoints;
            // Skipped for order 0, where P[0] is the only control point.
            while (i < order)
            {
                // The pre-increment makes this the distance from point i to point i+1, and the
                // next line copies point i+1.
                EdgeLength += FastMath.Sqrt((controlPoints[i] - controlPoints[++i]).MagnitudeSquared);
                P[i] = controlPoints[i];
            }

            var c = stackalloc Point3D[order + 1];

            // Each polynomial coefficient t is a weighted sum of the control points, with weights
            // taken from the precomputed Bernstein expansion.
            var factors = ControlPointFactors.PreComputed[order];
            for (int t = 0; t <= order; t++)
            {
                var tc = factors.Factors[t];
                var p = Point3D.Zero;
                for (int k = 0; k < tc.Length; k++)
                {
                    p += tc[k] * controlPoints[k];
                }
                c[t] = p;
            }

            // The exact endpoints are passed in so the first and last nodes match P[0] and
            // P[order] with no rounding from evaluating the polynomial.
            SetPolynomial(order, c, 0.0, 1.0, P[0], P[order]);

            // Straight after SetPolynomial, _CurveLength is only the first-to-last node distance,
            // which is the chord.
            ChordLength = _CurveLength;
            // The arc length lies between chord and control-polygon length, so their mean serves
            // as the estimate. E.g. chord 10 and edge 14 give 12.
            _CurveLength = (ChordLength + EdgeLength) * 0.5;
        }

        public override string ToString()
        {
            var builder = new StringBuilder($"Start=[{Start}]");
            for (int i = 1; i < BezierOrder; i++)
            {
                builder.Append($", P{i}=[{P[i]}]");
            }
            builder.Append($", Target=[{Target}]");
            return builder.ToString();
        }

        /// <summary>
        /// The default slice count grows with order: 16 for quadratic, 64 for cubic.
        /// </summary>
        public void Sample(int? maxSlices = null, double? minExpectedDistance = null)
        {
            maxSlices = maxSlices ?? (8 << BezierOrder);

            var deltaT = 1.0 / maxSlices.Value;

            // Steps are only ever made coarser, to about a quarter of the expected distance as a
            // fraction of length. E.g. distance 2 on length 20 gives 2/80 = 0.025, which beats the
            // default 1/64.
            if (minExpectedDistance != null)
            {
                // A curve length of zero makes this divide by zero.
                double tempDT = Math.Min(minExpectedDistance.Value, CurveLength) / (CurveLength * 4.0);
                if (tempDT > deltaT)
                {
                    deltaT = tempDT;
                }
            }
            base.Sample(deltaT);
        }

        /// <summary>
        /// Keeps track of control point factors to determine the Bezier curve point at the given t value.
        /// 
        /// For example, for a 3rd order Bezier curve, the curve point at the time t is:
        /// 
        /// B(g, t) = A*(l-t)^3 + B*3*t*(l-t)^2 + C*3*t^2*(l-t) + D*t^3
        ///         = A*(l-3t+3t^2-t^3) + B*(3t-6t^2+3t^3) + C*(3t^2-3t^3) + D*t^3
        ///         = A⎛⎝-t^3+3t^2-3t+1⎞⎠+B⎛⎝3t^3-6t^2+3t⎞⎠+C⎛⎝-3t^3+3t^2⎞⎠+D*t^3
        /// 
        /// where,
        /// 
        /// A = g.P[0] = g.Start
        /// B = g.P[1]
        /// C = g.P[2]
        /// D = g.P[3] = g.Target
        /// 
        /// As we can see,
        /// 
        /// B(g, 0) = A
        /// B(g, 1) = D
        /// 
        /// Hence, the constant/0th coefficient (A) is [-t^3+3t^2-3t+1] = [(1-t)^3]
        /// and the 1st coefficient (B) is [3t^3-6t^2+3t} = 3t[t^2-2t+1] = 3t(t-1)^2
        /// 
        /// For higher order coefficients, 1 - t will map to a - t (to simplify things, ignoring the book values and giving the 0th order a =1),
        /// and t will map to b+t.
        /// 
        /// In other words:
        ///         
        /// for a 3rd order Bezier curve:
        /// A = [(1 - t)^3]  = [(a - t)^3]
        /// B = [3t(1 - t)^2] = [3(b + t)(a - t)^2]
        /// C = [3t^2(1 - t)] = [3(b + t)^2(a - t)]
        /// D = [t^3        ] = [     (b + t)^3]
        /// 
        /// for a 4th order Bezier curve:
        /// A = [(1-t)^4   ] = [(a - t)^4]
        /// B = [4t(1-t)^3 ] = [4(b + t)(a - t)^3]
        /// C = [6t^2(1-t)^2] = [6(b+t)^2(a - t)^2]
        /// D = [4t^3(1-t) ] = [4(b + t)^3 (a - t)]
        /// E = [t^4       ] = [     (b + t)^4]
        /// 
        /// for a 5th order Bezier curve:
        /// A = [(1-t)^5    ]= [(a - t)^5]
        /// B = [5t(1-t)^4  ]= [5(b + t)(a - t)^4]
        /// C = [10t^2(1-t)^3]= [10(b + t)^2(a - t)^3]
        /// D = [10t^3(1-t)^2]= [10(b + t)^3(a - t)^2]
        /// E = [5t^4(1-t)  ]= [5(b+t)^4(a - t)]
        /// F = [t^5        ]= [    (b+t)^5]
        ///
        /// For a specific curve, the a and b factors will be constant, so the values will all be linear combinations
        /// of t.
        /// 
        /// Here we pre-compute the coefficients and constant factors for
        /// linear, quadratic and cubic Bezier curves.
        /// </summary>
        private struct ControlPointFactors
        {
            public readonly int Order;

            private readonly int[] OneMinusT;
            private readonly int[] OnePlusT;
            public readonly double[][] Factors;

            /// <summary>
            /// Pre-compute the polynomial coefficients for Bezier curves of order 0 (1 control point) to MaxSupportedBezierOrder.
            /// </summary>
            static private ControlPointFactors[] Init(int maxOrder)
            {
                var P = new ControlPointFactors[maxOrder + 1];

                var pre0 = P[0] = new ControlPointFactors(0,
                    new int[] {  1 },
                    new int[] {  1 },
                    new double[][] {
                            new double[] { 1 }
                    }
                );

                for (int i = 1; i <= maxOrder; i++)
                {
                    var tc = new double[i + 1][];
                    for (int t = 0; t <= i; t++) { tc[t] = new double[t + 1]; }

                    // Multiplying the previous order's arrays by (1 - t) and (1 + t) yields the
                    // signed binomial rows for this order.
                    var order = new ControlPointFactors(i,
                        MultiplyCoefficients(pre0.OneMinusT, 1, -1),
                        MultiplyCoefficients(pre0.OnePlusT, 1, 1),
                        tc
                    );
                    P[i] = order;

                    var onePlusT = order.OnePlusT;
                    for (int t = 0; t <= i; t++)
                    {
                        var nC = onePlusT[t];
                        var eIndex = 0;
                        for (int ciPos = t; ciPos <= i; ciPos++)
                        {
                            // Each weight is a binomial coefficient of this order times a signed
                            // coefficient from the lower order i - t, for t powers shifted by t.
                            tc[ciPos][t] = nC * P[i - t].OneMinusT[eIndex++];
                        }

                        // This sits inside the t loop, but assigning it once per order has the
                        // same effect.
                        pre0 = order;
                    }
                }

                return P;
            }

            /// <summary>
            /// Private constructor for static initialization of pre-computed values.
            /// </summary>
            private ControlPointFactors(int order, int[] oneMinusT, int[] onePlusT, double[][] tc)
            {
                Order = order;
                OneMinusT = oneMinusT;
                OnePlusT = onePlusT;
                Factors = tc;
            }

            /// <summary>
            /// Multiply two polynomial coefficient arrays. Assumes that both arrays
            /// start with the 0th index corresponding to a zero exponent polynomial term.
            /// </summary>
            private static int[] MultiplyCoefficients(int[] a, params int[] b)
            {
                var result = new int[a.Length + b.Length - 1];

                for (int i = 0; i < b.Length; i++)
                {
                    for (int j = 0; j < a.Length; j++)
                    {
                        result[j + i] += a[j] * b[i];
                    }
                }
                return result;
            }


            /// <summary>
            /// Built once at type initialization and indexed by order, so orders above
            /// MaxSupportedBezierOrder throw IndexOutOfRangeException.
            /// </summary>
            static public readonly ControlPointFactors[] PreComputed = Init(MaxSupportedBezierOrder);
        }
    }
}
