/*
 * Exercises the field correction library and the MultiPointCorrection program through files in a
 * temporary folder unique to each test instance. CalculatedCorrection builds a 9 x 9 correction
 * over a 100 mm field, and ErrorTable writes a 3 x 3 measurement in which every point is off by
 * the same X distance. Apply feeds such a table to a correction in-process, while Run invokes the
 * program's entry point with command-line arguments. The tests save, reload and compare values, so
 * both the correction arithmetic and the fc3, pc3, xml, gcd and ct5 file handling are checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using OBNELIN.Marker.Corrections;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using Xunit;

namespace OBNELIN.Marker.Host.Tests
{
    public class CorrectionTests : IDisposable
    {
        /// <summary>
        /// The field size in micrometres, 100 mm; ErrorTable uses it both for the header and for
        /// the point positions.
        /// </summary>
        private const double FieldSize = 100000;
        /// <summary>
        /// Created when the instance is built, so each test starts with an empty folder, which
        /// Dispose then deletes with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "h4fc-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// L9 in X and Y gives the 9 x 9 grid the tests index, with a single Z and magnification
        /// layer.
        /// </summary>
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
            // The header carries the field size, which must match the correction's;
            // AnErrorTableOfAnotherFieldSizeIsRefused passes a different one.
            var sb = new StringBuilder("; Type: Error\n; FieldSize: " + fieldSize + "\t" + fieldSize + "\n");
            sb.Append("; Row []\tColumn []\tActualX [um]\tActualY [um]\tActualZ [um]\n");
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                    sb.Append($"{row}\t{column}\t{(column - 1) * FieldSize / 2 + errorX}\t{(row - 1) * FieldSize / 2}\t0\n");
            // Each call writes the same file name, so a later call overwrites the table an earlier
            // call produced.
            var path = Path.Combine(_dir, "errors.txt");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>
        /// Invokes the program's entry point by reflection in this process, sharing its current
        /// directory; any exception it throws arrives wrapped in a TargetInvocationException.
        /// </summary>
        private static void Run(params string[] args)
            => typeof(MultiPointCorrection.MultiPointCorrection).Assembly.EntryPoint.Invoke(null, new object[] { args });

        private static void Apply(FieldCorrection correction, string errorTablePath)
        {
            var fieldParameter = new FieldParameter();
            // The table takes the correction's grid and field size, which the loaded measurement
            // is checked against.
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
            // The file stores whole numbers, so the reloaded value equals the in-memory value
            // rounded.
            Assert.Equal(Math.Round(loaded[0, 0, 0, 4, 4]), reloaded[0, 0, 0, 4, 4]);
        }

        [Fact]
        public void MultiPointCorrectionApplyErrorWritesTheCorrectedFile()
        {
            var input = Path.Combine(_dir, "field.fc3");
            var output = Path.Combine(_dir, "out.fc3");
            var created = CalculatedCorrection();
            created.Save(input);

            // The arguments are the command, the input correction, the error table and the output
            // path.
            Run("applyError", input, ErrorTable(10), output);

            var result = new FieldCorrection(CorrectionType.FieldCorrectionFC3);
            result.Load(output);
            // The same arithmetic as the in-process test, rounded as the file stores it; at index
            // 1, where the table shows no error, only rounding changes the value.
            Assert.Equal(Math.Round(created[0, 0, 0, 4, 4] - 10 * created.CalFactor), result[0, 0, 0, 4, 4]);
            Assert.Equal(Math.Round(created[1, 0, 0, 4, 4]), result[1, 0, 0, 4, 4]);
        }

        /// <summary>
        /// A power correction as the editor generates it: two channels, every factor 1
        /// </summary>
        private FieldCorrection PowerCorrection(string path)
        {
            var generated = new FieldCorrection(CorrectionType.Power);
            // Sizes the grid the loops below fill: two channels of 9 x 9 points.
            generated.Create(9, 9, 1, 1, 2);
            // The field size is set by hand, and the power table's header must match it.
            generated.FieldSizeX = generated.FieldSizeY = FieldSize;
            for (int channel = 0; channel < 2; channel++)
                for (int row = 0; row < 9; row++)
                    for (int column = 0; column < 9; column++)
                        generated[channel, row, column] = 1;
            generated.Save(path);
            return generated;
        }

        [Fact]
        public void MultiPointCorrectionApplyErrorScalesAPowerCorrectionUpToFour()
        {
            var input = Path.Combine(_dir, "power.pc3");
            var output = Path.Combine(_dir, "out.pc3");
            PowerCorrection(input);
            // Channel 1 doubled at the centre, channel 2 asked for 5 in the first corner
            var sb = new StringBuilder("; Type: Power\n; FieldSize: " + FieldSize + "\t" + FieldSize + "\n");
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                    sb.Append($"{row}\t{column}\t{(row == 1 && column == 1 ? 2 : 1)}\t{(row + column == 0 ? 5 : 1)}\n");
            var table = Path.Combine(_dir, "power.txt");
            File.WriteAllText(table, sb.ToString());

            Run("applyError", input, table, output);

            var result = new FieldCorrection(CorrectionType.Power);
            result.Load(output);
            // The 3 x 3 table spans the 9 x 9 grid, so table point (1, 1) falls on grid point (4,
            // 4) and gets the factor 2.
            Assert.Equal(2, result[0, 4, 4]);
            // Grid column 2 lies halfway between table columns 0 and 1, which fall on grid columns
            // 0 and 4, so the factor there is 1.5, halfway between 1 and 2.
            Assert.Equal(1.5, result[0, 4, 2]);
            Assert.Equal(1, result[1, 4, 4]);
            // The 5 asked for at the corner comes out as 4.
            Assert.Equal(4, result[1, 0, 0]);
        }

        [Fact]
        public void APowerTableNewInTheEditorIsSavedAndLeavesThePowerCorrectionUnchanged()
        {
            var input = Path.Combine(_dir, "power.pc3");
            var output = Path.Combine(_dir, "out.pc3");
            var fieldParameter = new FieldParameter();
            fieldParameter.SetDefaultsFrom(PowerCorrection(input));
            // The table the editor starts with when it opens a .pc3, saved as its Save Table does
            var table = new MeasurementTable { FieldParameter = fieldParameter };
            // A new 3 x 3 power table with no values given, as the editor starts it.
            table.Create(3, 3, 1, 1, null, null, MeasurementTable.MeasurementType.Power);
            var path = Path.Combine(_dir, "power.txt");
            table.Save(path);

            Run("applyError", input, path, output);

            var result = new FieldCorrection(CorrectionType.Power);
            result.Load(output);
            // Applying the untouched table changes nothing: the factors stay 1 on both channels.
            Assert.Equal(1, result[0, 0, 0]);
            Assert.Equal(1, result[1, 4, 4]);
        }

        // The editor's "load table, keep table": a measurement goes into the active layer, and a point the file lacks
        // goes back to its ideal position there
        [Fact]
        public void AMeasurementLoadedIntoTheActiveLayerResetsThePointsItLacksThere()
        {
            var fieldParameter = new FieldParameter();
            fieldParameter.SetDefaultsFrom(CalculatedCorrection());
            var table = new MeasurementTable { FieldParameter = fieldParameter };
            table.Create(3, 3, 2, 1, new int?[] { 1, 0 }, null, MeasurementTable.MeasurementType.Error);
            table.ActiveLayer = 1;
            table.Load(ErrorTable(10), true);

            var partial = ErrorTable(20);
            // Drops the line for row 1, column 1, so the second file lacks the centre point, while
            // the header lines, which start with ';', remain.
            File.WriteAllLines(partial, File.ReadAllLines(partial).Where(line => !line.StartsWith("1\t1\t")));
            table.Load(partial, true);
            // The first point takes the second file's 20, while the point the file lacks reads 0
            // rather than the 10 loaded before.
            Assert.Equal((20.0, 0.0), (table.GetErrorAt(0, 0, 0), table.GetErrorAt(0, 1, 1)));
        }

        // The editor saves an .xml correction (XmlUtah, the cti table) under the name the user gives and opens it again
        [Fact]
        public void ACtiCorrectionSavedUnderANameWithAnAmpersandLoadsAgain()
        {
            // The file name holds a space and an ampersand.
            var path = Path.Combine(_dir, "Lens A&B.xml");
            var created = CalculatedCorrection();
            created.CorrectionType = CorrectionType.Cti;
            created.Save(path);

            var loaded = new FieldCorrection(CorrectionType.Cti);
            loaded.Load(path);
            // The file loads with 65 columns, and the compared value agrees within ±16.
            Assert.Equal(65, loaded.Columns);
            Assert.InRange(loaded[0, 10, 20] - created[0, 10, 20], -16, 16);
        }

        [Fact]
        public void MultiPointCorrectionReadsTheInfoFileBesideARelativeGcdPath()
        {
            // A GCD file holds no field size: calFactor 655.35 bits/mm in its info file makes it 100 mm
            var gcd = AxialscanCorrection.CalculateCorrection(new OpticalParameters
            {
                XLayers = LAYERS.L65, YLayers = LAYERS.L65, ZLayers = LAYERS.L1, MLayers = LAYERS.L1,
                FieldSize = new Point3D(FieldSize, FieldSize, 0),
            });
            gcd.CorrectionType = CorrectionType.Standard;
            gcd.Save(Path.Combine(_dir, "field.gcd"));
            File.WriteAllText(Path.Combine(_dir, "field.txt"), "calFactor=655.35\n");
            var errors = ErrorTable(10);
            var cwd = Environment.CurrentDirectory;
            // Run shares this process's current directory, so the relative names resolve in _dir,
            // where the info file sits beside the gcd; finally restores the directory even if Run
            // throws.
            Environment.CurrentDirectory = _dir;
            try { Run("applyError", "field.gcd", errors, "out.gcd"); }
            finally { Environment.CurrentDirectory = cwd; }

            // 10 um taken back at 20 bit units over 100 mm, stored in 16 bit steps
            var result = new FieldCorrection(Path.Combine(_dir, "out.gcd"));
            Assert.InRange(result[0, 32, 32], -10 * gcd.CalFactor - 16, -10 * gcd.CalFactor + 16);
        }

        // The analyzer decodes fc3 and gcd tables only; a .ct5, which the header check accepts, is not read as gcd bytes
        [Fact]
        public void TheAnalyzerRefusesACt5CorrectionItCannotDecode()
        {
            var path = Path.Combine(_dir, "field.ct5");
            var ct5 = CalculatedCorrection();
            // Resampled to a 257 x 257 grid before being saved as ct5.
            ct5.Interpolate(257, 257, 1, 1);
            ct5.CorrectionType = CorrectionType.Ct5;
            ct5.Save(path);
            // The header check still reads a field size within 10 um below 100000.
            Assert.InRange(CorrectionFileAnalyzer.GetCorrectionFileInfo(path).FieldSize.x, FieldSize - 10, FieldSize);

            Assert.Throws<ArgumentException>(() => new CorrectionFileAnalyzer(path));
        }

        [Fact]
        public void CorrectionsBeyondTheCommandRangeAreClippedBeforeSaving()
        {
            var correction = CalculatedCorrection();
            // An error of -100000 um, the whole field width, pushes the corrections far past the
            // command range.
            Apply(correction, ErrorTable(-FieldSize));
            Assert.True(correction.ExceedsLimit());
            // Save throws an IOException while any value exceeds the limit.
            Assert.Throws<IOException>(() => correction.Save(Path.Combine(_dir, "unclipped.fc3")));

            // After clipping, every value is in range, so ExceedsLimit is false and the save
            // succeeds.
            correction.ClipCorrections();
            Assert.False(correction.ExceedsLimit());
            correction.Save(Path.Combine(_dir, "clipped.fc3"));
            // The point checked is held exactly at the bound MaxPower20.
            Assert.Equal(FieldCorrection.MaxPower20, correction[0, 0, 0, 4, 8]);
        }

        [Fact]
        public void AnErrorTableOfAnotherFieldSizeIsRefused()
        {
            var correction = CalculatedCorrection();
            // The header says 200000 um against the correction's 100000 um, so Apply throws
            // InvalidDataException.
            var ex = Assert.Throws<InvalidDataException>(() => Apply(correction, ErrorTable(10, fieldSize: 2 * FieldSize)));
            Assert.Contains("doesn't match", ex.Message);
        }
    }
}
