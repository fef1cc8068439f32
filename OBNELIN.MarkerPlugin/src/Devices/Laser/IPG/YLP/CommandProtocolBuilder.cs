/*
 * Converts between raw ASCII serial text and CommandProtocol field lists, in both directions.
 * Incoming chunks pass through a small state machine. _currentProcess points at the handler for
 * the field being read, and each handler consumes characters from _remainingString and then
 * selects the next handler, so a command split across several reads continues where it stopped.
 * Finished commands are collected and handed back once per call. GenerateCommandProtocol builds
 * outgoing commands in the same five-field layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP;

public class CommandProtocolBuilder
{
    private readonly List<CommandProtocol> _commands;

    /// <summary>
    /// Fields of the command still being parsed; they are kept between calls so a partial command
    /// survives to the next chunk.
    /// </summary>
    private List<string> _buffers;

    private string _remainingString;

    /// <summary>
    /// The handler for the current field; it is null until a call with isNew true runs the reset.
    /// </summary>
    private Action _currentProcess;

    public CommandProtocolBuilder()
    {
        _commands = new List<CommandProtocol>();
        _buffers = new List<string>();
    }

    public IList<CommandProtocol> StreamCommandProtocol(byte[] bytes, bool isNew)
    {
        // A new stream drops any partial command and restarts parsing at the start character.
        if (isNew) ResetStreamCommandProtocol();

        //Due to how the serial port is read, its initial read is missing the first character which is a $;
        _remainingString = (isNew ? "$" : "") + Encoding.ASCII.GetString(bytes);

        // Each handler either consumes up to and including its delimiter or swallows the whole
        // remainder, so the loop ends once the chunk is used up.
        while (!string.IsNullOrEmpty(_remainingString))
            _currentProcess();

        // A copy is returned and the list is cleared, so each finished command is returned once,
        // while an unfinished one stays in _buffers.
        var ret = _commands.ToList();
        _commands.Clear();

        return ret;
    }

    private void ResetStreamCommandProtocol()
    {
        _commands.Clear();
        _buffers.Clear();
        _currentProcess = ProcessStartCharacter;
    }

    /// <summary>
    /// A character other than '$' throws an ApplicationException, which propagates out of
    /// StreamCommandProtocol.
    /// </summary>
    private void ProcessStartCharacter()
    {
        var character = _remainingString[0];
        if (character != '$')
            throw new ApplicationException(
                $"Invalid start character. Expecting $, but received {character}");

        _buffers.Add(character.ToString());

        _remainingString = _remainingString.Remove(0, 1);
        _currentProcess = ProcessCommandCode;
    }

    private void ProcessCommandCode()
    {
        // Example: with _buffers ["$"], a chunk "1" makes the op-code field "1" and stays in this
        // state; a next chunk "2;" appends "2", parses "12" (if 12 is a defined OpCode value) and
        // stores ";".
        var endParameterIndex = _remainingString.IndexOf(";", StringComparison.OrdinalIgnoreCase);
        // A new field is added only on the first call, so an op code split across chunks is
        // joined into one field.
        if (_buffers.Count == 1) _buffers.Add(string.Empty);
        if (endParameterIndex < 0)
        {
            _buffers[^1] += _remainingString;
            _remainingString = string.Empty;
        }
        else
        {
            var opCodeString = _remainingString[..endParameterIndex];
            _buffers[^1] += opCodeString;

            opCodeString = _buffers[^1];
            if (!int.TryParse(opCodeString, out var opCodeValue) || !Enum.IsDefined(typeof(OpCode), opCodeValue))
                throw new ApplicationException("Invalid command code. Expecting a valid op code, but received " +
                                               opCodeString);

            // The ';' delimiter itself is stored as the separator field, index 2.
            _buffers.Add((_remainingString[endParameterIndex]).ToString());

            _remainingString = _remainingString.Remove(0, endParameterIndex + 1);
            _currentProcess = ProcessParameter;
        }
    }

    private void ProcessParameter()
    {
        // Only '\r' ends the parameter, so any further ';' characters stay inside the one
        // parameter field.
        var endCharacterIndex = _remainingString.IndexOf("\r", StringComparison.OrdinalIgnoreCase);
        // A parameter split across chunks is also joined into one field.
        if (_buffers.Count == 3) _buffers.Add(string.Empty);
        if (endCharacterIndex < 0)
        {
            _buffers[^1] += _remainingString;
            _remainingString = string.Empty;
        }
        else
        {
            _buffers[^1] += _remainingString[..endCharacterIndex];
            _buffers.Add((_remainingString[endCharacterIndex]).ToString());

            _remainingString = _remainingString.Remove(0, endCharacterIndex + 1);
            _currentProcess = ProcessStartCharacter;
        }

        // Only the branch that found '\r' switches to ProcessStartCharacter, so a command is
        // emitted only once it is complete.
        if (_currentProcess == ProcessStartCharacter)
        {
            var command = new CommandProtocol(_buffers);
            _commands.Add(command);
            // A new list is assigned rather than cleared, because the emitted CommandProtocol
            // keeps a reference to the old list.
            _buffers = new List<string>();
        }
    }

    /// <summary>
    /// Example: an op code whose value is 3, with parameters ["10", "5"], yields the fields "$",
    /// "3", ";", "10;5", "\r", which encode as "$3;10;5\r".
    /// </summary>
    internal CommandProtocol GenerateCommandProtocol(OpCode opCode,
        IList<string> parameters)
    {
        var commands = new List<string>();
        AddCommandStartCharacter(commands);
        AddCommandOpCode(commands, opCode);
        AddCommandStartParameter(commands);
        AddCommandParameter(commands, parameters);
        AddCommandEndCharacter(commands);

        return new CommandProtocol(commands)
        {
        };
    }

    private void AddCommandEndCharacter(List<string> commands)
    {
        commands.Add("\r");
    }

    private void AddCommandParameter(List<string> commands, IList<string> parameters)
    {
        // An empty parameter list gives an empty field, so the command still has five fields.
        commands.Add(string.Join(";", parameters));
    }

    private void AddCommandStartParameter(List<string> commands)
    {
        commands.Add(";");
    }

    private void AddCommandOpCode(List<string> commands, OpCode opCode)
    {
        commands.Add(((int)opCode).ToString());
    }

    private void AddCommandStartCharacter(List<string> commands)
    {
        commands.Add("$");
    }
}
