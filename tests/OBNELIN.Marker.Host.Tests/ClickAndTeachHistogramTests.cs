/*
 * Checks that a 64-bin grey-level histogram of an 8-bit image puts pixels valued above 63 into
 * their scaled bin.
 */
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using OBNELIN.Marker.ClickAndTeachPlugin;
using Xunit;

namespace OBNELIN.Marker.Host.Tests
{
    /// <summary>
    /// The grey-level histogram of the click &amp; teach image viewer.
    /// </summary>
    public class ClickAndTeachHistogramTests
    {
        [Fact]
        public void HistogramWithFewerBinsCountsPixelsAboveTheBinCount()
        {
            var mat = new Mat(2, 2, DepthType.Cv8U, 1);
            mat.SetTo(new MCvScalar(200));

            var hist = (float[,])mat.GetHistoramData(64).GetData(false);

            // 64 bins over 256 grey levels are 4 levels wide, so each pixel of value 200 lands in
            // bin 200 / 4 = 50.
            Assert.Equal(4f, hist[50, 0]);
            Assert.Equal(4f, hist.Cast<float>().Sum());
        }
    }
}
