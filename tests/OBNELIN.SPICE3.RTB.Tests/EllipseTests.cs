/*
 * Checks that an arc built from a transformed start point and centre-to-start vector follows the
 * transformed circle, under a transformation that scales X by 2.
 */
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;
using Xunit;

namespace OBNELIN.SPICE3.RTB.Tests
{
    public class EllipseTests
    {
        [Fact]
        public void AnEllipticArcUnderAStretchedTransformationRunsOnTheTransformedCircle()
        {
            // Local circle of radius 2 around (1, 0), started at (1, 2); the transformation doubles X and moves by (5, 7).
            var transformation = new Matrix4x3(new Point3D(2, 0, 0), new Point3D(0, 1, 0), new Point3D(0, 0, 1), new Point3D(5, 7, 0));
            var start = transformation.Transform(new Point3D(1, 2, 0));
            // Start maps to (7, 9) and the centre to (7, 7), so centerToStart is (0, 2).
            var centerToStart = start - transformation.Transform(new Point3D(1, 0, 0));

            var arc = GeneralEllipse.FromEllipticCurveParameters(transformation, transformation.Invert(), start, centerToStart, System.Math.PI, 0, 1);

            // A quarter turn reaches local (-1, 0), the half turn local (1, -2).
            AssertNear(transformation.Transform(new Point3D(-1, 0, 0)), arc.Evaluate(0.5));
            AssertNear(transformation.Transform(new Point3D(1, -2, 0)), arc.Evaluate(1));
        }

        static void AssertNear(Point3D expected, Point3D actual)
        {
            // Each coordinate is compared to nine decimal places.
            Assert.Equal(expected.X, actual.X, 9);
            Assert.Equal(expected.Y, actual.Y, 9);
            Assert.Equal(expected.Z, actual.Z, 9);
        }
    }
}
