/*
 * Test helpers that compare GlmSharp double matrices and vectors component by component with
 * MSTest's tolerance-based AreEqual, failing at the first component outside its delta.
 */
using GlmSharp;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace OBNELIN.Shared
{
    public static class AssertExtended
    {
        public static void AreEqual(dmat4 expected, dmat4 actual, double delta)
        {
            // Indexes actual by the expected matrix's flattened layout, applying one tolerance to
            // every element.
            for (int v = 0; v < expected.Values1D.Length; v++)
            {
                Assert.AreEqual(expected.Values1D[v], actual.Values1D[v], delta);
            }
        }
        /// <summary>
        /// Each axis uses its own tolerance from the matching delta component.
        /// </summary>
        public static void AreEqual(dvec3 expected, dvec3 actual, dvec3 delta)
        {
            Assert.AreEqual(expected.x, actual.x, delta.x);
            Assert.AreEqual(expected.y, actual.y, delta.y);
            Assert.AreEqual(expected.z, actual.z, delta.z);
        }
        public static void AreEqual(dvec3 expected, dvec3 actual, double delta)
        {
            // Spreads the scalar tolerance across x, y and z.
            AreEqual(expected, actual, new dvec3(delta));
        }

        public static void AreEqual(dvec2 expected, dvec2 actual, dvec2 delta)
        {
            Assert.AreEqual(expected.x, actual.x, delta.x);
            Assert.AreEqual(expected.y, actual.y, delta.y);
        }
        public static void AreEqual(dvec2 expected, dvec2 actual, double delta)
        {
            // Spreads the scalar tolerance across x and y.
            AreEqual(expected, actual, new dvec2(delta));
        }
    }
}
