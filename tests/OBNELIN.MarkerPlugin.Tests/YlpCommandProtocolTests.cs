using System.Text;
using OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP;
using Xunit;

namespace OBNELIN.MarkerPlugin.Tests
{
    public class YlpCommandProtocolTests
    {
        // The first read lacks its "$"; a later chunk goes on with the op code, then starts a command of its own.
        [Fact]
        public void ALaterChunkContinuesTheCommandAndBringsItsOwnStartCharacter()
        {
            var builder = new CommandProtocolBuilder();
            Assert.Empty(builder.StreamCommandProtocol(Encoding.ASCII.GetBytes("1"), true));
            var commands = builder.StreamCommandProtocol(Encoding.ASCII.GetBytes("0;on\r$9;\r"), false);

            Assert.Equal(2, commands.Count);
            Assert.Equal(OpCode.SetEeOn, commands[0].OpCode);
            Assert.Equal("on", commands[0].Parameter);
            Assert.Equal(OpCode.SetLaserEmissionOff, commands[1].OpCode);
            Assert.Equal("$9;\r", Encoding.ASCII.GetString(commands[1].ToBytes()));
        }
    }
}
