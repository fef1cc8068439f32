using System.IO;
using System.Reflection;
using GlmSharp;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using Xunit;

namespace OBNELIN.MarkerPlugin.Tests
{
    /// <summary>
    /// The Marker plug-in's card back end (067 SPICE3Card) against the RTB server on the stand-in card, through a
    /// real 009 client. Mono loads SPICE3Card without its device (SPICE3Device, WPF-bound as every plug-in is, so
    /// nothing here may touch it): the members that reach the card through the system client alone run here, on a
    /// system client as Connect opens it (Connect reads the device's address). SetHeadBias, the list compiler and
    /// SetList (the children's progress marks) read the device's scan heads, IO controller or WPF-bound metadata.
    /// </summary>
    public class MarkerPluginCardPathTests : IClassFixture<CardServer>
    {
        readonly CardServer _card;

        public MarkerPluginCardPathTests(CardServer card) => _card = card;

        static SPICE3Card Card(ClientAPI client)
        {
            var card = new SPICE3Card(null, slf4net.LoggerFactory.GetLogger(nameof(MarkerPluginCardPathTests)), null, Path.GetTempPath());
            typeof(SPICE3Card).GetField("_systemClient", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(card, client);
            return card;
        }

        // SetMarkOnTheFlyProfile: the card's MOTF config (primary decoder as main source, secondary as compensation)
        // and the decoders' settings.
        [Fact]
        public void AMotfProfileReachesTheCardsMotfAndDecoderConfigs()
        {
            var profile = new MarkOnTheFlyProfile { PartDistance = 10000, EnableDebounce = true, DebounceTime = 25000, EnableSuppression = true,
                SuppressionDistance = 300, ResponseTime = 12, Offset = new dvec3(1, 2, 3) };
            profile.PrimaryMotfDecoder.ModuleId = 1;
            profile.PrimaryMotfDecoder.Direction = new MotfDirection(dvec3.UnitY);
            profile.PrimaryMotfDecoder.Profile.DistancePerCount = 0.5;
            profile.PrimaryMotfDecoder.Profile.InvertDirection = true;
            profile.PrimaryMotfDecoder.Profile.Simulation.Enabled = true;
            profile.PrimaryMotfDecoder.Profile.Simulation.Speed = 0.2;
            profile.SecondaryMotfDecoder.Enabled = true;
            profile.SecondaryMotfDecoder.ModuleId = 0;
            profile.SecondaryMotfDecoder.Direction = new MotfDirection(-dvec3.UnitX);
            profile.SecondaryMotfDecoder.Profile.EnableIndex = true;
            profile.SecondaryMotfDecoder.Profile.Simulation.Acceleration = 3;
            using (var client = _card.Connect())
            {
                Card(client).SetMarkOnTheFlyProfile(profile);

                var motf = client.Motf.GetConfig();
                Assert.Equal(new object[] { 10000.0, true, 25000.0, true, 300.0, 12.0, 1.0, 2.0, 3.0 }, new object[] { motf.PartDistance, motf.EnableDebounce,
                    motf.DebounceTime, motf.EnableSuppression, motf.SuppressionDistance, motf.ResponseTime, motf.Offset.X, motf.Offset.Y, motf.Offset.Z });
                Assert.Equal((1, 0, 1), (motf.MainSource.ModuleID, (int)System.Math.Round(motf.MainDirection.X), (int)System.Math.Round(motf.MainDirection.Y)));
                Assert.Equal((true, 0, -1, 0), (motf.UseCompensation, motf.CompensationSource.ModuleID, (int)System.Math.Round(motf.CompensationDirection.X),
                    (int)System.Math.Round(motf.CompensationDirection.Y)));
                var decoders = client.Motf.QuadratureDecoder.GetConfig().Modules;
                Assert.Equal((0.5, true, false, true, 0.2, 0.0), (decoders[1].DistancePerCount, decoders[1].InvertDirection, decoders[1].EnableIndex,
                    decoders[1].SimulateEncoder, decoders[1].SimulationSpeed, decoders[1].SimulationAcceleration));
                Assert.Equal((1.0, true, 3.0), (decoders[0].DistancePerCount, decoders[0].EnableIndex, decoders[0].SimulationAcceleration));
            }
        }

        // EnableJobLoop: an endless job (ProvideInfiniteLoopExit: the master list's loop checks the card's JobLoop,
        // which the card's initialization creates) leaves its loop once the job loop is switched off.
        [Fact]
        public void AnEndlessJobEndsWhenTheJobLoopIsSwitchedOff()
        {
            using (var client = _card.Connect())
            {
                if (!client.Variables.BooleanVariable.Exists("JobLoop")) client.Variables.BooleanVariable.Create("JobLoop", false);
                var card = Card(client);
                var list = new CommandList();
                list.AppendLoopStart(-1);
                list.AppendMarkAbs(100, 0);
                list.AppendLaserOff();
                list.AppendSleep(10000);
                list.AppendExitList("JobLoop", true);
                list.AppendLoopEnd();
                client.List.Set(93, list);

                card.EnableJobLoop(true);
                client.List.Execute(93);
                var doneWhileLooping = client.List.TryWaitForListDone(out int? _, 500);
                card.EnableJobLoop(false);
                Assert.True(client.List.WaitForListDone(out int? doneID, 20000));
                Assert.False(doneWhileLooping);
                Assert.Equal(93, doneID);
            }
        }
    }
}
