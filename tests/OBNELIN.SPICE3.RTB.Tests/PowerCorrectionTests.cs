/*
 * On the shared card server, creates a 257 by 257 power correction table, halves the factor at the
 * field centre, then downloads and checks it. It then creates a table again, uploads the saved one
 * and doubles the corner factor, and checks both changes in the next download.
 */
using System.IO;
using System.Linq;
using OBNELIN.SPICE3.Utils;
using Xunit;

namespace OBNELIN.SPICE3.RTB.Tests
{
    public class PowerCorrectionTests : IClassFixture<CardServer>
    {
        readonly CardServer _card;

        public PowerCorrectionTests(CardServer card) => _card = card;

        [Fact]
        public void PowerCorrectionCreatedOnTheCardComesBackAndIsTakenAgain()
        {
            string local = Path.Combine(_card.Root, "local.sc3");
            // 257 x 257 factors, 1.0 = 0x20000: the field's centre is entry 128 + 128 * 257, its corner (-half, -half) entry 0.
            int centre = 128 + 128 * 257;
            var header = new OpticalParameters
            {
                HeadFormat = ScanHeadFormat.XY2_Single3D, XLayers = LAYERS.L257, YLayers = LAYERS.L257, ZLayers = LAYERS.L1,
                MLayers = LAYERS.L1, MaxMagnification = 1, FieldSize = new Point3D(100000, 100000, 0),
            };
            using (var client = _card.Connect())
            {
                // This is half the configured field width, so (-half, -half) is the corner stored
                // at entry 0.
                double half = client.Scanner.GetConfig().FieldSize.X / 2;
                client.PowerCorrection.Create(header);
                client.PowerCorrection.ChangeValue(new Point3D(0, 0, 0), 0.5);
                client.PowerCorrection.Get(local);
                using (var table = CorrectionFile.OpenRead(local))
                {
                    var values = table.Read(0).ToList();
                    // Half of 0x20000 is 0x10000.
                    Assert.Equal(0x10000ul, values[centre]);
                    // Only the centre entry differs from 1.0.
                    Assert.Equal(1, values.Count(v => v != 0x20000));
                }

                // Taken again in place of a new default table, it stays under the next change.
                client.PowerCorrection.Create(header);
                client.PowerCorrection.Set(local);
                client.PowerCorrection.ChangeValue(new Point3D(-half, -half, 0), 2);
                client.PowerCorrection.Get(local);
                using (var table = CorrectionFile.OpenRead(local))
                {
                    var values = table.Read(0).ToList();
                    // The centre keeps 0x10000, so Set replaced the fresh default table. The
                    // corner's factor of 2 is 0x40000.
                    Assert.Equal(0x10000ul, values[centre]);
                    Assert.Equal(0x40000ul, values[0]);
                }
            }
        }
    }
}
