/*
 * Builds a three-point grey-level power curve and removes set points, checking that the endpoints
 * stay and the curve still covers every pixel value.
 */
using OBNELIN.Marker.GUI.Plugin.Views;
using Xunit;

namespace OBNELIN.Marker.GUI.Plugin.Tests
{
    // The grey-level power curve of the bitmap settings, edited by removing set points.
    public class PowerMappingTests
    {
        [Fact]
        public void RemovingSetPointsKeepsTheEndpointsAndTheWholeCurve()
        {
            var mapping = new PowerMapping(new[] { (0, 0.2), (128, 0.5), (255, 0.8) }, null, 0, 1);

            mapping.Remove(mapping.SetPoints.First());
            mapping.Remove(mapping.SetPoints.Last());
            Assert.Equal(new[] { 0, 128, 255 }, mapping.SetPoints.Select(p => p.PixelValue));

            mapping.Remove(mapping.SetPoints[1]);
            Assert.Equal(new[] { 0, 255 }, mapping.SetPoints.Select(p => p.PixelValue));
            Assert.Equal(256, mapping.Mapping.Count);
            // Between 0.2 at pixel 0 and 0.8 at 255, pixel 128 maps to 0.2 + 0.6 × 128/255 ≈
            // 0.501, which is 0.5 to two places.
            Assert.Equal(0.5, mapping.Mapping.ElementAt(128).Power, 2);
        }
    }
}
