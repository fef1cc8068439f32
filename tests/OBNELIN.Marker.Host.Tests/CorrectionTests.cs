using System;
using System.IO;
using System.Text;
using OBNELIN.Marker.Corrections;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using Xunit;

namespace OBNELIN.Marker.Host.Tests
{
    public class CorrectionTests : IDisposable
    {
        private const double FieldSize = 100000;
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "h4fc-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private static FieldCorrection CalculatedCorrection()
            => AxialscanCorrection.CalculateCorrection(new OpticalParameters
            {
                XLayers = LAYERS.L9, YLayers = LAYERS.L9, ZLayers = LAYERS.L1, MLayers = LAYERS.L1,
                FieldSize = new Point3D(FieldSize, FieldSize, 0),
            });

        /// <summary>
        /// A 3x3 measurement over the whole field where every point fired errorX micrometres right
        /// of where it should.
        /// </summary>
        private string ErrorTable(double errorX, double fieldSize = FieldSize)
        {
            var sb = new StringBuilder("; Type: Error\n; FieldSize: " + fieldSize + "\t" + fieldSize + "\n");
            sb.Append("; Row []\tColumn []\tActualX [um]\tActualY [um]\tActualZ [um]\n");
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                    sb.Append($"{row}\t{column}\t{(column - 1) * FieldSize / 2 + errorX}\t{(row - 1) * FieldSize / 2}\t0\n");
            var path = Path.Combine(_dir, "errors.txt");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        private static void Apply(FieldCorrection correction, string errorTablePath)
        {
            var fieldParameter = new FieldParameter();
            fieldParameter.SetDefaultsFrom(correction);
            var table = new MeasurementTable { FieldParameter = fieldParameter };
            table.Load(errorTablePath, false);
            correction.ApplyErrors(table.GetNullableErrors(), table.LayersSelected, table.MagnificationsSelected);
        }

        [Fact]
        public void CorrectionIsCreatedSavedLoadedAndAnErrorTableApplied()
        {
            var path = Path.Combine(_dir, "field.fc3");
            var created = CalculatedCorrection();
            created.Save(path);

            var loaded = new FieldCorrection(CorrectionType.FieldCorrectionFC3);
            loaded.Load(path);
            Assert.Equal(9, loaded.Rows);
            Assert.Equal(created[0, 0, 0, 8, 8], loaded[0, 0, 0, 8, 8]);
            Assert.Equal(created[1, 0, 0, 2, 5], loaded[1, 0, 0, 2, 5]);
            Assert.Equal(FieldSize, loaded.FieldSizeX);

            var before = loaded[0, 0, 0, 4, 4];
            Apply(loaded, ErrorTable(10));
            // 10 um to the right is taken back by 10 um of commands to the left
            Assert.Equal(before - 10 * loaded.CalFactor, loaded[0, 0, 0, 4, 4], 6);
            loaded.Save(path);
            var reloaded = new FieldCorrection(CorrectionType.FieldCorrectionFC3);
            reloaded.Load(path);
            Assert.Equal(Math.Round(loaded[0, 0, 0, 4, 4]), reloaded[0, 0, 0, 4, 4]);
        }

        [Fact]
        public void MultiPointCorrectionApplyErrorWritesTheCorrectedFile()
        {
            var input = Path.Combine(_dir, "field.fc3");
            var output = Path.Combine(_dir, "out.fc3");
            var created = CalculatedCorrection();
            created.Save(input);

            typeof(MultiPointCorrection.MultiPointCorrection).Assembly.EntryPoint
                .Invoke(null, new object[] { new[] { "applyError", input, ErrorTable(10), output } });

            var result = new FieldCorrection(CorrectionType.FieldCorrectionFC3);
            result.Load(output);
            Assert.Equal(Math.Round(created[0, 0, 0, 4, 4] - 10 * created.CalFactor), result[0, 0, 0, 4, 4]);
            Assert.Equal(Math.Round(created[1, 0, 0, 4, 4]), result[1, 0, 0, 4, 4]);
        }

        [Fact]
        public void CorrectionsBeyondTheCommandRangeAreClippedBeforeSaving()
        {
            var correction = CalculatedCorrection();
            Apply(correction, ErrorTable(-FieldSize));
            Assert.True(correction.ExceedsLimit());
            Assert.Throws<IOException>(() => correction.Save(Path.Combine(_dir, "unclipped.fc3")));

            correction.ClipCorrections();
            Assert.False(correction.ExceedsLimit());
            correction.Save(Path.Combine(_dir, "clipped.fc3"));
            Assert.Equal(FieldCorrection.MaxPower20, correction[0, 0, 0, 4, 8]);
        }

        [Fact]
        public void AnErrorTableOfAnotherFieldSizeIsRefused()
        {
            var correction = CalculatedCorrection();
            var ex = Assert.Throws<InvalidDataException>(() => Apply(correction, ErrorTable(10, fieldSize: 2 * FieldSize)));
            Assert.Contains("doesn't match", ex.Message);
        }
    }
}
