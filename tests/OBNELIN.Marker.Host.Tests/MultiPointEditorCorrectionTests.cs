/*
 * Runs the correction calculations without a UI: the focus shifter correction, trapezoid scaling,
 * and the precision comparison between two corrections. Each test uses a fresh grid from Grid2D
 * with a field size of 100000 on both axes.
 */
using OBNELIN.Marker.Corrections;
using OBNELIN.SPICE3;
using Xunit;

namespace OBNELIN.Marker.Host.Tests
{
    /// <summary>
    /// The correction jobs of the multi point editor (040) that run without WPF.
    /// </summary>
    public class MultiPointEditorCorrectionTests
    {
        private static FieldCorrection Grid2D()
        {
            var fc = FieldCorrection.Create(CorrectionType.Standard20, 3, 3, 1);
            fc.FieldSizeX = fc.FieldSizeY = 100000;
            return fc;
        }

        [Fact]
        public void FocusShifterCorrectionKeepsXYAndSpreadsZOverTheLayers()
        {
            var source = Grid2D();
            var fs = FocusShifterCorrection.CalculateCorrection(
                new FocusShifterParameter { FieldSizeZ = 1000, ZLayers = LAYERS.L3, MaxLensTravel = 2000, LensTravelPerFocusShift = 1 }, source);

            Assert.Equal(3, fs.Layers);
            Assert.Equal(source[0, 0, 0, 2, 2], fs[0, 0, 2, 2, 2]);
            // -500 µm of 2000 µm lens travel is a quarter of the 20 bit range below the middle
            Assert.Equal(-FieldCorrection.MaxPower20 / 2, fs[2, 0, 0, 1, 1]);
            // The middle layer needs no Z shift at this point, so its value is 0.
            Assert.Equal(0, fs[2, 0, 1, 1, 1]);
            Assert.True(fs.OpticalParam.UsedAxes.HasFlag(Axes.ZAxis));
        }

        [Fact]
        public void TrapezoidScalesTheAxisFromNearToFar()
        {
            var fc = Grid2D();
            // With 1.0 at the near end and 1.1 at the far end of axis 0, a corner value stays
            // MaxPower20 at one end and becomes 1.1 times it at the other.
            fc.ApplyTrapezoid(1.0, 1.1, 0);

            Assert.Equal(FieldCorrection.MaxPower20, fc[0, 0, 2], 6);
            Assert.Equal(FieldCorrection.MaxPower20 * 1.1, fc[0, 2, 2], 6);
            Assert.Equal(-FieldCorrection.MaxPower20, fc[1, 0, 2], 6);
        }

        [Fact]
        public void PrecisionLosesOneBitPerDoublingOfTheLargestDifference()
        {
            var reference = Grid2D();
            var other = Grid2D();
            Assert.Equal(20, FieldCorrectionComparer.GetPrecision(reference, other), 6);

            other[2, 1, 1] = 4;
            // A difference of 4 at one point, two doublings above 1, lowers the precision from 20
            // to 18 bits.
            Assert.Equal(18, FieldCorrectionComparer.GetPrecision(reference, other), 6);
        }
    }
}
