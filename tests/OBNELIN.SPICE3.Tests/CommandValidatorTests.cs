/*
 * Checks that CommandValidator.ConvertAndValidate returns false for value layouts the client
 * already writes and true when it rewrites an older layout. It also checks that a value of the
 * wrong type throws an ArgumentException.
 */
using System;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using Xunit;

public class CommandValidatorTests
{
    /// <summary>
    /// Builds a command of the given code (16 passed to the constructor) and lets the caller add
    /// values; the order of the Add calls is the layout the validator checks.
    /// </summary>
    static Command Make(CommandCode code, Action<Command> values)
    {
        var c = new Command(code, 16);
        values(c);
        return c;
    }

    [Fact]
    public void ClientLayoutsPassOldOnesAreConvertedWrongOnesAreRefused()
    {
        // As the client library writes an arc and a conditional wait.
        Assert.False(CommandValidator.ConvertAndValidate(Make(CommandCode.MARK_ARC_ABS, c => { c.Add(new Point2D(1, 2)); c.Add(0.5); })));
        // Six values in order: uint, port as int, two bools, uint mask, int.
        Assert.False(CommandValidator.ConvertAndValidate(Make(CommandCode.WAIT_INPUT, c => { c.Add(1u); c.Add((int)IOPort.PortA); c.Add(false); c.Add(true); c.Add(0xFFu); c.Add(-1); })));

        // An older wobble amplitude (one double) becomes the current Point2D.
        var wobble = Make(CommandCode.WOBBLE_AMPLITUDE, c => c.Add(2.0));
        // True reports the rewrite; the single double is then read back as both components of the
        // Point2D.
        Assert.True(CommandValidator.ConvertAndValidate(wobble));
        using (var reader = new CommandValueReader(wobble))
            Assert.Equal(new Point2D(2, 2), reader.AsPoint2D);

        // An int where the arc expects a Point2D is refused with an exception rather than a false
        // result.
        var ex = Assert.Throws<ArgumentException>(() => CommandValidator.ConvertAndValidate(Make(CommandCode.MARK_ARC_ABS, c => { c.Add(1); c.Add(0.5); })));
        Assert.StartsWith("Argument type mismatch for CommandCode=", ex.Message);
    }
}
