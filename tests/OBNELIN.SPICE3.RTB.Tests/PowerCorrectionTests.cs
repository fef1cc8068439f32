using System.IO;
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
            using (var client = _card.Connect())
            {
                client.PowerCorrection.Create(new OpticalParameters
                {
                    HeadFormat = ScanHeadFormat.XY2_Single3D, XLayers = LAYERS.L257, YLayers = LAYERS.L257, ZLayers = LAYERS.L1,
                    MLayers = LAYERS.L1, MaxMagnification = 1, FieldSize = new Point3D(100000, 100000, 0),
                });
                client.PowerCorrection.Get(local);
                Assert.True(File.Exists(local));
                client.PowerCorrection.Set(local);
            }
        }
    }
}
