using System.IO;
using System.Threading;
using OBNELIN.SPICE3.ClientLib;
using Xunit;

namespace OBNELIN.SPICE3.RTB.Tests
{
    /// <summary>
    /// Stand-alone mode as the Marker plug-in's card path sets it up (SPICE3Card.SetStandAloneList): a
    /// stored job, called while its bit is set on the binning input port, from a stored stand-alone list
    /// that branches back to itself; the card's system config points at it.
    /// </summary>
    public class StandAloneTests : IClassFixture<CardServer>
    {
        const int Job = 100, StandAloneList = 997, ErrorList = 998;
        readonly CardServer _card;

        public StandAloneTests(CardServer card) => _card = card;

        // The stand-in's input register of the binning port (PortC), as the responder keeps it: "index: value".
        void SetInput(uint value)
        {
            var file = Path.Combine(_card.Root, "sys/class/engine/engine/port_din");
            var lines = File.ReadAllLines(file);
            lines[(int)IOPort.Input2] = $"{(int)IOPort.Input2}: 0x{value:x}";
            File.WriteAllLines(file, lines);
        }

        static int CountAfter(ClientAPI client, int milliseconds)
        {
            int start = client.Variables.MarkCounter.GetValue("parts");
            Thread.Sleep(milliseconds);
            return client.Variables.MarkCounter.GetValue("parts") - start;
        }

        [Fact]
        public void AtBootTheCardRunsTheStoredStandAloneListWhichCallsTheJobOfItsInputBit()
        {
            SetInput(1);
            using (var client = _card.Connect())
            {
                client.Variables.MarkCounter.Create("parts");
                client.Variables.MarkCounter.Store("parts");
                var job = new CommandList();
                job.AppendJumpAbs(0, 0);
                job.AppendMarkAbs(100, 100);
                job.AppendIncrementCounter("parts");
                client.List.Set(Job, job);
                client.List.Store(Job);
                var error = new CommandList();
                error.AppendBranchStandAloneList();
                client.List.Set(ErrorList, error);
                client.List.Store(ErrorList);
                var standAlone = new CommandList();
                standAlone.AppendCallList(Job, 1, IOPort.Input2, true, false, 0xff);
                standAlone.AppendBranchStandAloneList();
                client.List.Set(StandAloneList, standAlone);
                client.List.Store(StandAloneList);
                var system = client.System.GetConfig();
                system.EnableStandAloneMode = true;
                system.StandAloneListID = StandAloneList;
                system.StandAloneExecuteOnErrorListID = ErrorList;
                client.System.SetConfig(system);
                client.System.StoreConfig();
            }

            _card.Restart();
            using (var client = _card.Connect())
            {
                Assert.True(CountAfter(client, 1000) > 0);
                SetInput(2);
                Thread.Sleep(300);
                Assert.Equal(0, CountAfter(client, 1000));
            }
        }
    }
}
