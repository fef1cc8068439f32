using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OBNELIN.SPICE3.ClientLib;
using Xunit;

namespace OBNELIN.SPICE3.RTB.Tests
{
    /// <summary>
    /// The card-side calls that the Marker plug-in's card path (067 SPICE3Card, GenericScanHead) makes through
    /// 009, against the RTB server on the stand-in card.
    /// </summary>
    public class MarkerPluginCardPathTests : IClassFixture<CardServer>
    {
        readonly CardServer _card;

        public MarkerPluginCardPathTests(CardServer card) => _card = card;

        // A job kept on the card (KeepUploadedJob, NoListUpload) runs again without a new SetList; each child of
        // the single list has its own progress mark (MapChildProgress), reported on every run (the card sends
        // one progress mark each 0.5 s of its control time at most: the first part lasts longer).
        [Fact]
        public void AKeptSingleListRunsTwiceAndReportsItsChildrensParts()
        {
            using (var client = _card.Connect())
            {
                var progress = new List<int>();
                client.List.RegisterProgressCallback((c, id) => { lock (progress) progress.Add(id); });
                var list = new CommandList();
                list.AppendProgress(1000);
                list.AppendJumpAbs(0, 0);
                list.AppendMarkAbs(1000, 0);
                list.AppendLaserOff();
                list.AppendSleep(600000);
                list.AppendProgress(1001);
                list.AppendMarkAbs(1000, 1000);
                client.List.Set(90, list);
                for (var run = 0; run < 2; run++)
                {
                    client.List.Execute(90);
                    Assert.True(client.List.WaitForListDone(out int? doneID, 20000));
                    Assert.Equal(90, doneID);
                }
                for (var until = System.DateTime.Now.AddSeconds(5); progress.Count < 4 && System.DateTime.Now < until; Thread.Sleep(50)) { }
                lock (progress) Assert.Equal(new[] { 1000, 1001, 1000, 1001 }, progress);
            }
        }

        // An endless job (preview) leaves its loop once EnableJobLoop(false) clears the card's JobLoop variable.
        [Fact]
        public void AnEndlessJobEndsWhenTheJobLoopIsSwitchedOff()
        {
            using (var client = _card.Connect())
            {
                if (!client.Variables.BooleanVariable.Exists("JobLoop")) client.Variables.BooleanVariable.Create("JobLoop");
                client.Variables.BooleanVariable.SetValue("JobLoop", true);
                var list = new CommandList();
                list.AppendLoopStart(-1);
                list.AppendMarkAbs(100, 0);
                list.AppendLaserOff();
                list.AppendSleep(10000);
                list.AppendExitList("JobLoop", true);
                list.AppendLoopEnd();
                client.List.Set(93, list);
                client.List.Execute(93);
                var doneWhileLooping = client.List.TryWaitForListDone(out int? _, 500);
                client.Variables.BooleanVariable.SetValue("JobLoop", false);
                Assert.True(client.List.WaitForListDone(out int? doneID, 20000));
                Assert.False(doneWhileLooping);
                Assert.Equal(93, doneID);
            }
        }

        // A drill of 5 pulses (LaserOnMetafileCommand) is a pulsed laser-on that the list waits for.
        [Fact]
        public void ADrillReachesTheCardAsAPulsedLaserOn()
        {
            using (var client = _card.Connect())
            {
                var list = new CommandList();
                list.AppendJumpAbs(100, 100);
                list.AppendLaserOn(5, false);
                list.AppendLaserOff();
                client.List.Set(91, list);

                var laserOn = client.List.Get(91).Single(x => x.CmdCode == CommandCode.LASER_ON_PULSES);
                var values = new CommandValueReader();
                values.SetCommand(laserOn);
                Assert.Equal(5, values.AsInt32);
                Assert.False(values.AsBool);
                client.List.Execute(91);
                Assert.True(client.List.WaitForListDone(out int? doneID, 20000));
            }
        }

        // SetMarkOnTheFlyProfile and SetHeadBias on the card path.
        [Fact]
        public void AMotfProfileAndAHeadBiasReachTheCard()
        {
            using (var client = _card.Connect())
            {
                var motf = client.Motf.GetConfig();
                motf.PartDistance = 10000;
                motf.EnableDebounce = true;
                motf.DebounceTime = 25000;
                motf.MainDirection = new OBNELIN.SPICE3.Utils.Point3D(0, 1, 0);
                client.Motf.SetConfig(motf);
                var decoders = client.Motf.QuadratureDecoder.GetConfig();
                decoders.Modules[0].DistancePerCount = 0.5;
                client.Motf.QuadratureDecoder.SetConfig(decoders);
                client.Scanner.SetHeadBias(0, Axes.XY, new[] { 0.25, -0.5 });

                var stored = client.Motf.GetConfig();
                Assert.Equal(10000, stored.PartDistance);
                Assert.True(stored.EnableDebounce);
                Assert.Equal(1, stored.MainDirection.Y);
                Assert.Equal(0.5, client.Motf.QuadratureDecoder.GetConfig().Modules[0].DistancePerCount);
                // As GetActiveBias reads it back.
                Assert.Equal(new[] { 0.25, -0.5 }, client.Scanner.GetConfig().Heads[0].Axes.Take(2).Select(x => x.HeadBias));
            }
        }

        // SetTuning: the enhanced protocol's select-tuning command (tuning 2) for head 0's X axis, in a list (the word SetTunings sends).
        [Fact]
        public void ATuningReachesTheCardsScannerCommunication()
        {
            using (var client = _card.Connect())
            {
                var list = new CommandList();
                list.AppendEnhancedCommand(0, Axis.X, (uint)ScannerEnhancedProtocol.EPCommandCode.selectTuning | 2 << 4);
                client.List.Set(92, list);
                client.List.Execute(92);
                Assert.True(client.List.WaitForListDone(out int? doneID, 20000));
                Assert.Equal(92, doneID);
            }
        }
    }
}
