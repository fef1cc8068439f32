/*
 * Carries the parameters of a jump-and-trigger move. These are the target positions with jump
 * speed and delay, optional output and input bit, port and polarity settings, an optional wait
 * condition and a wait timeout.
 */
using GlmSharp;
using OBNELIN.Marker.Device.IOController;
using System.Collections.Generic;

namespace OBNELIN.Marker.Device.ScanController;

public class GoToAndTriggerCommand
{
    public double JumpSpeed { get; set; }
    public double JumpDelay { get; set; }
    public IList<dvec3> Positions { get; set; }
    /// <summary>
    /// The output and input fields are nullable, so null means the setting was left unset; nothing
    /// here gives them a default.
    /// </summary>
    public int? OutBit { get; set; }
    public int? OutPort { get; set; }
    public Polarity? OutPolarity { get; set; }
    public int? InBit { get; set; }
    public int? InPort { get; set; }
    public Polarity? InPolarity { get; set; }
    public uint? WaitCondition { get; set; }
    /// <summary>
    /// Starts at -1, and both constructors and the factory set it to -1 again.
    /// </summary>
    public int WaitTimeout { get; set; } = -1;
    public double MinJumpDelay { get; set; }
    public double JumpLengthLimit { get; set; }
    public bool IsVariableJumpDelay { get; set; } = false;

    public GoToAndTriggerCommand()
    {
        Positions = new List<dvec3>();
        WaitTimeout = -1;
    }

    /// <summary>
    /// A null positions list is replaced by an empty list, so Positions is not null after this
    /// constructor.
    /// </summary>
    public GoToAndTriggerCommand(double jumpSpeed, double jumpDelay, IList<dvec3> positions)
    {
        JumpSpeed = jumpSpeed;
        JumpDelay = jumpDelay;
        Positions = positions ?? new List<dvec3>();
        WaitTimeout = -1;
    }

    /// <summary>
    /// Builds the same command as the three-argument constructor and also sets WaitCondition; a
    /// null positions list again becomes an empty list.
    /// </summary>
    public static GoToAndTriggerCommand CreateWaitTrigger(double jumpSpeed, double jumpDelay, IList<dvec3> positions, uint waitCondition) =>
        new()
        {
            JumpSpeed = jumpSpeed,
            JumpDelay = jumpDelay,
            Positions = positions ?? new List<dvec3>(),
            WaitTimeout = -1,
            WaitCondition = waitCondition
        };
}
