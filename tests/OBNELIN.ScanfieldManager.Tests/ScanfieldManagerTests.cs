/*
 * Checks geometry and calibration helpers against hand-worked numbers: 2D affine and rigid
 * transforms and their inverses, a grid of bins keyed by field position, and save, load and
 * interpolation of a device calibration. It also checks loading a CT5 correction file and
 * round-tripping pixels and metadata through a PNG image container. Tests that need a file use a
 * Guid-named temp file and delete it in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Corrections;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using Xunit;

namespace OBNELIN.ScanfieldManager.Tests
{
    public class ScanfieldManagerTests
    {
        /// <summary>
        /// Compares each component to 9 decimal places, since quarter turns through Math.PI leave
        /// rounding errors.
        /// </summary>
        private static void Near(dvec2 expected, dvec2 actual)
        {
            Assert.Equal(expected.x, actual.x, 9);
            Assert.Equal(expected.y, actual.y, 9);
        }

        [Fact]
        public void Transform2DAppliesRotateScaleTranslateAndInverts()
        {
            var transform = new Transform2D();
            transform.Rotate(Math.PI / 2);
            transform.Scale(new dvec2(2, 3));
            transform.Translate(new dvec2(1, 2));

            // Steps apply in call order: (1, 0) rotated a quarter turn is (0, 1), scaled by (2, 3)
            // is (0, 3), shifted by (1, 2) is (1, 5).
            Near(new dvec2(1, 5), transform.Transform(new dvec2(1, 0)));
            // The linear part is scale times rotation, [[0, -2], [3, 0]], so element [0, 1] is -2.
            Assert.Equal(-2.0, transform[0, 1], 9);
            Near(new dvec2(1, 0), transform.Inverse().Transform(new dvec2(1, 5)));
            // A zero scale on y makes the matrix singular, so Inverse throws.
            Assert.Throws<ArithmeticException>(() => { var flat = new Transform2D(); flat.Scale(new dvec2(1, 0)); flat.Inverse(); });
        }

        [Fact]
        public void RigidTransformRotatesAboutACentreAndMatchesItsTransform2D()
        {
            var rigid = new RigidTransform2D();
            rigid.Translate(new dvec2(3, 0));
            rigid.Rotate(Math.PI / 2, new dvec2(1, 1));
            rigid.Rotate(Math.PI / 2, new dvec2(1, 1));

            var point = new dvec2(2, 5);
            // Two quarter turns about (1, 1) after a shift by (3, 0).
            Near(new dvec2(-3, -3), rigid.Transform(point));
            Near(rigid.Transform(point), rigid.ToTransform2D().Transform(point));
            Near(point, rigid.Inverse().Transform(rigid.Transform(point)));
        }

        [Fact]
        public void BinsCollectElementsByGridPositionAndFilterByPosition()
        {
            // Bins start at (10, 0) with size (2, 2); (13.2, 0.9) and (14.4, -0.2) both round to
            // the grid point (14, 0), (16.1, 2.2) to (16, 2).
            var bins = new XYBinsContainer<string>(new dvec2(10, 0), new dvec2(2, 2));
            bins.Add(new dvec2(13.2, 0.9), "a");
            bins.Add(new dvec2(14.4, -0.2), "b");
            bins.Add(new dvec2(16.1, 2.2), "c");

            Assert.Equal(new[] { "a", "b" }, bins.GetBin(new dvec2(14, 0)).OrderBy(e => e));
            // Only two bins exist, and both count: the bin itself and the diagonal one at (16, 2).
            Assert.Equal(2, bins.GetNeighborBins(new dvec2(14, 0)).Count());
            // The selector sees each bin's field position: (14, 0) and (16, 2).
            bins.FilterBins((position, elements) => position.x > 15);
            // Bins whose selector returns false are removed.
            Assert.Equal(new[] { "c" }, bins.GetBins().SelectMany(b => b.bin));
            // A zero bin size on either axis is refused.
            Assert.Throws<InvalidOperationException>(() => new XYBinsContainer<string>(dvec2.Zero, new dvec2(1, 0)));
        }

        [Fact]
        public void DeviceCalibrationSurvivesSaveAndLoadAndInterpolates()
        {
            // 3 by 3 correction tables over a 100 by 100 field; one entry is changed in each
            // table.
            var calibration = new DeviceCalibration(100, 100, 3, 3);
            calibration.CorrectionTableX[1] = new PointF(2, 0);
            calibration.CorrectionTableY[2] = new PointF(0, -4);
            var writer = new StringWriter();
            calibration.Save(writer);

            var loaded = DeviceCalibration.Load(new StringReader(writer.ToString()));
            // The loaded calibration must hash like the saved one.
            Assert.Equal(calibration.GetHashCode(false), loaded.GetHashCode(false));
            // x = 25 is halfway to entry 1 of the X table, y = 75 halfway between entries 1 and 2 of the Y table.
            Assert.Equal(new PointF(26, 73), loaded.Correct(new PointF(25, 75)));
        }

        [Fact]
        public void CorrectionOpensACt5FileAndAnswersItsHashAndBitsPerMicron()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ct5");
            // A calculated 100 mm correction written by the CT5 formatter
            var fc = AxialscanCorrection.CalculateCorrection(new OpticalParameters
            {
                XLayers = LAYERS.L257, YLayers = LAYERS.L257, ZLayers = LAYERS.L1, MLayers = LAYERS.L1,
                FieldSize = new Point3D(100000, 100000, 0),
            });
            // The CT5 type makes Save write the CT5 format.
            fc.CorrectionType = CorrectionType.CT5;
            try
            {
                fc.Save(file);
                var correction = new Correction(file);
                // The hash is uppercase hex and stays the same when the file is loaded again.
                Assert.Matches("^[0-9A-F]+$", correction.GetHash());
                Assert.Equal(correction.GetHash(), new Correction(file).GetHash());
                // 2^20 bits over 100 mm
                Assert.Equal(10.486, correction.GetMarkingBitsPerMicron(0), 3);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ImageContainerKeepsPixelsAndMetadataInAPngFile()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            var bitmap = new Bitmap(4, 3);
            bitmap.SetPixel(2, 1, Color.FromArgb(255, 10, 20, 30));
            // The non-ASCII comment checks that text metadata round-trips through the file.
            var metadata = new ImageMetadata { DpiX = 600, DpiY = 300, PositionX = -1.5, PositionY = 2.25, Author = "Test", Source = "Scanner", Comment = "Größe" };
            metadata.Temperatures.AddRange(new[] { 21.5, 22.25 });
            try
            {
                using (var container = new ImageContainer(bitmap, DeviceCalibration.None, metadata))
                    container.Save(file);
                using (var loaded = ImageContainer.FromFile(file))
                {
                    Assert.Equal(Color.FromArgb(255, 10, 20, 30), loaded.Bitmap.GetPixel(2, 1));
                    Assert.Equal(new Size(4, 3), loaded.Bitmap.Size);
                    Assert.True(metadata.Equals(loaded.Metadata));
                    // The temperatures are also compared as a sequence, in order.
                    Assert.Equal(metadata.Temperatures, loaded.Metadata.Temperatures);
                }
            }
            finally { File.Delete(file); }
        }
    }
}
