/*
 * Holds one serial command as an ordered list of text fields: the start character, the numeric op
 * code, the parameter separator, the parameter text and the end character. ToBytes joins these
 * fields back into ASCII bytes.
 */
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP;

public class CommandProtocol
{
    private readonly IList<string> _commands;

    public string StartCharacter => _commands[0];

    public OpCode OpCode => (OpCode)int.Parse(_commands[1]);

    public string StartParameterCharacter => _commands[2];

    public string Parameter => _commands[3];

    public string EndCharacter => _commands[4];

    public CommandProtocol(IList<string> commands)
    {
        _commands = commands;
    }

    public byte[] ToBytes()
    {
        var command = string.Join(string.Empty, _commands);
        return Encoding.ASCII.GetBytes(command);
    }
}
