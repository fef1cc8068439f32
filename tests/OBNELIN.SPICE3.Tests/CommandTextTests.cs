using System;
using OBNELIN.SPICE3;
using Xunit;

public class CommandTextTests
{
    [Fact]
    public void EveryCommandCodeIsReadBackFromTheNameItPrints()
    {
        foreach (CommandCode code in Enum.GetValues(typeof(CommandCode)))
        {
            var text = new Command(code).ToString();
            // A code with no acronym prints its number, which no parser reads.
            if (text[2] == '-' || char.IsDigit(text[2]))
                continue;
            // Printed without values: read back as its code, or read and then refused for the values it lacks.
            var error = Record.Exception(() => Assert.Equal(code, Command.FromString(text).CmdCode));
            Assert.True(error == null || error.Message.StartsWith("Argument type mismatch"), text + ": " + error?.Message);
        }
    }
}
