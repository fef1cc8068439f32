/*
 * Interprets stored command lists one command at a time. ProcessCommandListStack checks that the
 * list stack is empty, pushes the starting list and runs ProcessCommandLoop. The loop takes each
 * command from the head of the stack and reads its parameters in order through one shared
 * CommandValueReader. Flow commands (branches, calls, loops, switches, exits) reshape the list
 * stack, and variable and signal commands write CommandManager's tables. Geometry commands map
 * user coordinates through the composite transformation before handing positions to
 * MacroVectorExecutor, which also receives, as deferred commands, all codes that have no case of
 * their own. A remembered user Z links 2D and 3D geometry commands, and once a run has started the
 * stack is emptied in a finally block.
 */
using NLog;
using OBNELIN.SPICE3.Driver;

using OBNELIN.SPICE3.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace OBNELIN.SPICE3.RTB;
/// <summary>
/// Single-instance interpreter whose fields are shared by every command of a run.
/// ProcessCommandListStack refuses to start while the list stack still holds entries, which keeps
/// two runs from using this state at once.
/// </summary>
internal class CommandExecutor
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Reused for every command. SetCommand points it at the current command, and each As... read
    /// then consumes the next parameter, so the order of reads in each case below decides which
    /// parameter means what.
    /// </summary>
    private readonly CommandValueReader _valueReader = new();
    private readonly MacroVectorExecutor macroVectorExecutor = MacroVectorExecutor.Instance;
    /// <summary>
    /// Stack of active lists. Its Head is the list being executed; calls push on top of it, and the
    /// drop variants remove the head before pushing.
    /// </summary>
    private readonly ListCommand.ListStack _stack = new();
    private readonly ProcessVariableManager pvm = ProcessVariableManager.Instance;
    private readonly Driver.Controller controller = Driver.Controller.Instance;

    /// <summary>
    /// Set up an instance (its the only one once compiled into .exe file)
    /// </summary>
    internal static readonly CommandExecutor Instance = new();

    /// <summary>
    /// Evaluation lead time held as a whole number of frames; EvaluationLeadTime converts to and
    /// from it at ten units per frame.
    /// </summary>
    internal uint EvaluationLeadFrames { get; set; } = 0;

    /// <summary>
    /// The setter rounds to the nearest frame, so a value read back can differ from the one set: 23
    /// gives 2.3 + 0.5 = 2.8, which truncates to 2 frames, and the getter then returns 20.
    /// </summary>
    internal double EvaluationLeadTime
    {
        // Frames stay below 16777216, so the uint product with 10 is at most 167772150 and cannot
        // overflow before it becomes a double.
        get => EvaluationLeadFrames * 10u;
        set
        {
            // Check for negative validity
            if (value < 0)
            {
                throw new ArgumentException("EvaluationLeadTime may not be negative");
            }

            // Convert to number of frames, rounded to nearest integer
            uint frames = (uint)((value * 0.1) + 0.5);

            // Check for upper limit validity
            if (frames >= 16777216u)
            {
                // This is the smallest input the setter rejects: 167772155 × 0.1 + 0.5 reaches
                // 16777216 frames, while 167772154 rounds down to 16777215 frames and is accepted.
                const double MaxEvaluationLeadTime = 167772155.0;
                throw new ArgumentException($"Invalid {nameof(EvaluationLeadTime)}: the value of {value} exceeds the hardware limit of {MaxEvaluationLeadTime}");
            }

            // Store
            EvaluationLeadFrames = frames;
        }
    }

    /// <summary>
    /// Clears only the remembered user Z; evaluation lead frames and the list stack keep their
    /// values.
    /// </summary>
    internal void Reset()
    {
        currentUserPositionZ = 0;
    }

    /// <summary>
    /// Z in user coordinates, before the composite transformation is applied. Absolute 2D commands
    /// and the 2D extractors use it as their Z, setZ replaces it and addZ moves it. Example: after
    /// JUMPABS_Z to (1, 2, 5) it is 5, a following JUMPREL_Z by (0, 0, -2) makes it 3, and a later
    /// MARKABS to (4, 4) is transformed as (4, 4, 3).
    /// </summary>
    private double currentUserPositionZ;

#pragma warning disable IDE0060 // Nicht verwendete Parameter entfernen
    /// <summary>
    /// Pass-through that records the point's Z as the new remembered Z, so it can wrap a parameter
    /// read inline. Apply it only to the point that should define the Z used by later 2D commands.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Point3D setZ(Point3D v)
    {
        currentUserPositionZ = v.Z;
        return v;
    }
#pragma warning restore IDE0060 // Nicht verwendete Parameter entfernen

    /// <summary>
    /// Pass-through that adds a relative point's Z to the remembered Z, which keeps it in step with
    /// relative 3D moves.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Point3D addZ(Point3D v)
    {
        currentUserPositionZ += v.Z;
        return v;
    }

    /// <summary>
    /// Tests a port value against a condition. In mask mode the test is true when any bit set in
    /// conditionValue is also set in the port value, and mask is ignored. Otherwise both values are
    /// compared after masking. isNegativeCondition inverts the outcome.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool evaluateCondition(uint conditionValue, int portValue, bool compareCondAsMask, bool isNegativeCondition, uint mask)
    {
        // Example: condition 0x04 with port 0x0C is true in mask mode. In equality mode, condition
        // 0x05, port 0x0D and mask 0x07 give 5 == 5, which is true, while the default mask
        // uint.MaxValue compares every bit and gives false.
        var eq = compareCondAsMask
            ? ((conditionValue & portValue) != 0)
            : (conditionValue & mask) == (portValue & mask);
        // Exclusive or with the negation flag: a true test with the flag set yields false, and a
        // false test with it set yields true.
        return eq ^ isNegativeCondition;
    }

    /// <summary>
    /// Runs until the list at the head of the stack has no command left to peek. Each command
    /// changes the stack, updates shared state, sends work to MacroVectorExecutor or is queued
    /// there as deferred. An exception leaves the loop at once and is handled by
    /// ProcessCommandListStack.
    /// </summary>
    private void ProcessCommandLoop(int listId, CancellationToken cancel)
    {
        Command command;
        while ((command = _stack.Head.PeekCommand) != null)
        {
            // The command is consumed before it is dispatched, so a branch, loop jump, exit or
            // push made by this command decides what the next PeekCommand returns and is not
            // stepped over by a later advance.
            _stack.Head.SkipCommand();
            // Must come before any parameter read in the cases below, because they all take their
            // parameters from this command.
            _valueReader.SetCommand(command);

            switch (command.CmdCode)
            {
                // Adds one to the selected mark counter. A missing counter, or any other failure
                // while reading or writing, is reported as an ArgumentException that carries the
                // original exception as its inner exception.
                case CommandCode.CMD_MARKRESET:
                    try
                    {
                        CardVariable<int> markCounter = CommandManager.Instance.MarkCounters[_valueReader.AsUInt32];
                        markCounter.Value = markCounter.Value + 1;
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException("Unable to increment mark counter. Given mark counter does not exist.", ex);
                    }
                    break;

                case CommandCode.CMD_BOOLEAN_SET:
                    try
                    {
                        // Parameters come in the order id, then value; the integer case below
                        // follows the same pattern.
                        var id = _valueReader.AsUInt32;
                        var def = _valueReader.AsBool;
                        CommandManager.Instance.BooleanVariables[id].Value = def;
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException("Unable to set value of boolean variable. Boolean variable does not exist.", ex);
                    }

                    break;
                case CommandCode.CMD_INTEGER_SET:
                    try
                    {
                        var id = _valueReader.AsUInt32;
                        var def = _valueReader.AsInt32;
                        CommandManager.Instance.IntegerVariables[id].Value = def;
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException("Unable to set value of integer variable. Integer variable does not exist.", ex);
                    }

                    break;
                // Signal set and reset only write the flag. Waiting on a signal is done by
                // CMD_WAIT_TRIGGER_SIGNAL under CommandManager.SignalMonitor.
                case CommandCode.CMD_SIGNAL_SET:
                    try
                    {
                        uint id = _valueReader.AsUInt32;
                        CommandManager.Instance.Signals[id].Value = true;
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException("Unable to set signal. Signal does not exist.", ex);
                    }

                    break;
                case CommandCode.CMD_SIGNAL_RESET:
                    try
                    {
                        uint id = _valueReader.AsUInt32;
                        CommandManager.Instance.Signals[id].Value = false;
                    }
                    catch (Exception ex)
                    {
                        throw new ArgumentException("Unable to reset signal. Signal does not exist.", ex);
                    }

                    break;

                // Loop and list exits act only on the list at the head of the stack.
                case CommandCode.CMD_EXIT_LOOP:
                    _stack.Head.ExitLoop();
                    break;
                case CommandCode.CMD_EXIT:
                    _stack.Head.ExitList();
                    break;
                // Conditional exit on a port value. The parameters are condition value, port
                // address, negation flag, mask-mode flag and an optional mask. The port is read
                // right after its address, once the wait call above has returned.
                case CommandCode.CMD_READ_PORT_CONDITION_EXIT:
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    var exitConditionValue = _valueReader.AsUInt32;
                    int exitPortAddress = _valueReader.AsInt32;
                    uint exitPortValue = PortSysOperations.Instance.ReadPort((IOPort)exitPortAddress);
                    bool exitIsNegative = _valueReader.AsBool;
                    bool exitCompareAsMask = _valueReader.AsBool;
                    // A missing trailing mask falls back to all bits, so equality mode then
                    // compares the whole port value; the other port-condition commands use the
                    // same default.
                    uint exitMask = _valueReader.HasNext ? _valueReader.AsUInt32 : uint.MaxValue;
                    {
                        if (evaluateCondition(exitConditionValue, (int)exitPortValue, exitCompareAsMask, exitIsNegative, exitMask))
                        {
                            _stack.Head.ExitList();
                        }
                    }
                    break;
                // Exits when the variable differs from the negation flag: a true variable with a
                // false flag exits, a false variable with a true flag also exits, and equal values
                // continue.
                case CommandCode.CMD_BOOLEAN_CONDITION_EXIT:
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    var exitBooleanVariableId = _valueReader.AsUInt32;
                    bool exitBooleanIsNegative = _valueReader.AsBool;
                    if (CommandManager.Instance.BooleanVariables[exitBooleanVariableId].Value != exitBooleanIsNegative)
                    {
                        _stack.Head.ExitList();
                    }
                    break;
                // In stand-alone mode the current list is replaced by the configured stand-alone
                // list; otherwise the command has no effect.
                case CommandCode.CMD_COUPLING_SKYLIST:
                    if (SystemConfigManager.Instance.Config.EnableStandAloneMode)
                    {
                        _stack.RemoveAndNotify();
                        _stack.Push(SystemConfigManager.Instance.Config.StandAloneListID);
                    }
                    break;
                // Blocks this thread until the signal is set. The parameters are signal index and
                // timeout. A negative timeout waits without limit; zero or more limits the total
                // wait across all wake-ups.
                case CommandCode.CMD_WAIT_TRIGGER_SIGNAL:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    uint signalIndex = _valueReader.AsUInt32;
                    int signalTimeout = _valueReader.AsInt32;
                    // The signal test, the waits and the optional clear all run under
                    // SignalMonitor, so no other thread that locks it can change the flag between
                    // the test and the clear.
                    lock (CommandManager.Instance.SignalMonitor)
                    {
                        if (signalTimeout < 0)
                        {
                            while (!CommandManager.Instance.Signals[signalIndex].Value)
                            {
                                // Monitor.Wait releases the lock while sleeping. Cancellation is
                                // checked only after a wake-up, so a cancel without a pulse on
                                // SignalMonitor leaves this branch waiting.
                                _ = Monitor.Wait(CommandManager.Instance.SignalMonitor);
                                if (cancel.IsCancellationRequested)
                                {
                                    throw new AbortedException("Wait for signal interrupted!");
                                }
                            }
                        }
                        else
                        {
                            // Measures the total elapsed time so that pulses which leave the
                            // signal unset do not restart the timeout.
                            var timer = new Stopwatch();
                            timer.Start();
                            while (!CommandManager.Instance.Signals[signalIndex].Value)
                            {
                                // Example: a timeout of 500 with a wake-up at 320 ms leaves 180 ms
                                // for the next wait. Math.Max keeps the value from going negative,
                                // and with a timeout of 0 an unset signal fails at once.
                                var remainingTime = Math.Max(signalTimeout - (int)timer.ElapsedMilliseconds, 0);
                                // Wait returns false when the interval runs out without a pulse,
                                // and that is turned into a TimeoutException naming the signal.
                                if (!Monitor.Wait(CommandManager.Instance.SignalMonitor, remainingTime))
                                {
                                    throw new TimeoutException($"Signal {CommandManager.Instance.Signals[signalIndex].Name} was not set within the specified timeout of {signalTimeout} ms.");
                                }

                                if (cancel.IsCancellationRequested)
                                {
                                    throw new AbortedException("Wait for signal interrupted!");
                                }
                            }
                        }
                        // With ExtraParam set, the signal is cleared while the lock is still held,
                        // so it has to be set again before another wait on it can pass.
                        if (CommandManager.Instance.Signals[signalIndex].ExtraParam)
                        {
                            CommandManager.Instance.Signals[signalIndex].Value = false;
                        }
                    } // lock (CommandManager.Instance.SignalMonitor) is unlocked
                    break;
                // Only waits; this command reads no parameters.
                case CommandCode.CMD_WAIT_UNTIL_DONE:
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    break;

                // The string is pushed through the string overload of Push, as
                // CMD_UNICODE_CHARACTER and CMD_READ_MARK_COUNTER_STRING also do.
                case CommandCode.CMD_READ_SYSTEMTIME:
                    DateTime systemTimeDateTime = TimeZoneInfo.ConvertTimeFromUtc(SystemClock.GetUniversalTime(),
                        SystemConfigManager.Instance.TimeZone);
                    _stack.Push(systemTimeDateTime.ToString(SystemClock.FormatStringDotNet));
                    break;

                // The config receives the raw value, and the property then stores the rounded
                // frame count, so the two can differ: 23 stays in the config, while 20 is read
                // back here.
                case CommandCode.CMD_SET_EVALUATION_LEAD_TIME:
                    ProcessVariableManager.Instance.Config.EvaluationLeadTime = _valueReader.AsDouble;
                    EvaluationLeadTime = ProcessVariableManager.Instance.Config.EvaluationLeadTime;
                    break;

                // Relative targets are counted from the head's CommandIndex as it stands after the
                // skip at the top of the loop.
                case CommandCode.CMD_BRANCH_RELATIVE:
                    _stack.Head.Branch(_stack.Head.CommandIndex + _valueReader.AsInt32);
                    break;
                case CommandCode.CMD_BRANCH:
                    _stack.Head.Branch(_valueReader.AsInt32);
                    break;

                // Pushes the read value as a new list on top of the stack, leaving the current
                // list beneath it.
                case CommandCode.CMD_CALL:
                    _stack.Push(_valueReader.AsInt32);
                    break;
                // The parameters are the iteration count, then a second integer passed to
                // StartLoop. A count of 0 starts the loop and leaves it at once, so the body is
                // skipped.
                case CommandCode.CMD_LOOP:
                    {
                        int count = _valueReader.AsInt32;
                        _stack.Head.StartLoop(count, _valueReader.AsInt32);
                        if (count == 0)
                        {
                            _stack.Head.ExitLoop();
                        }
                    }
                    break;
                case CommandCode.CMD_LOOPEND:
                    _stack.Head.EndLoop(_valueReader.AsInt32);
                    break;
                // Pushes one code point as a string. Values above 0xFFFF become a surrogate pair,
                // and invalid code points or surrogate values make ConvertFromUtf32 throw.
                case CommandCode.CMD_UNICODE_CHARACTER:
                    _stack.Push(char.ConvertFromUtf32(_valueReader.AsInt32));
                    break;
                // The first parameter selects the counter and the second gives the minimum width.
                // Example: counter value 7 with width 4 gives 0007. A longer number is not cut,
                // and a negative width makes PadLeft throw.
                case CommandCode.CMD_READ_MARK_COUNTER_STRING:
                    _stack.Push(CommandManager.Instance.MarkCounters[(uint)_valueReader.AsInt32].Value
                        .ToString().PadLeft(_valueReader.AsInt32, '0'));
                    break;

                // Conditional branches, calls and switches first process the deferred queue and
                // wait, and only then read their parameters and the port. This relative variant
                // adds the offset to CommandIndex, as CMD_BRANCH_RELATIVE does.
                case CommandCode.CMD_BRANCH_RELATIVE_READ_PORT_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int branchPosition = _valueReader.AsInt32;
                    var condValue = _valueReader.AsUInt32;
                    int portAddress = _valueReader.AsInt32;
                    var portValue = PortSysOperations.Instance.ReadPort((IOPort)portAddress);
                    bool isNegativeCondition = _valueReader.AsBool;
                    bool compareCondAsMask = _valueReader.AsBool;
                    uint mask = _valueReader.HasNext ? _valueReader.AsUInt32 : uint.MaxValue;
                    if (evaluateCondition(condValue, (int)portValue, compareCondAsMask, isNegativeCondition, mask))
                    {
                        _stack.Head.Branch(_stack.Head.CommandIndex + branchPosition);
                    }
                    break;
                // Boolean variant: it branches when the variable differs from the negation flag.
                case CommandCode.CMD_BRANCH_RELATIVE_BOOLEAN_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int booleanBranchPosition = _valueReader.AsInt32;
                    var booleanBranchVariableId = _valueReader.AsUInt32;
                    bool booleanBranchIsNegative = _valueReader.AsBool;
                    if (CommandManager.Instance.BooleanVariables[booleanBranchVariableId].Value != booleanBranchIsNegative)
                    {
                        _stack.Head.Branch(_stack.Head.CommandIndex + booleanBranchPosition);
                    }
                    break;
                // Absolute variant: the first parameter is the command index itself, not an
                // offset.
                case CommandCode.CMD_BRANCH_READ_PORT_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int block_index = _valueReader.AsInt32;
                    uint targetValue = _valueReader.AsUInt32;
                    int branchPortAddress = _valueReader.AsInt32;
                    uint actualValue = PortSysOperations.Instance.ReadPort((IOPort)branchPortAddress);
                    bool isNegative = _valueReader.AsBool;
                    bool compareAsMask = _valueReader.AsBool;
                    uint localMask = _valueReader.HasNext ? _valueReader.AsUInt32 : uint.MaxValue;

                    if (evaluateCondition(targetValue, (int)actualValue, compareAsMask, isNegative, localMask))
                    {
                        _stack.Head.Branch(block_index);
                    }
                    break;
                case CommandCode.CMD_BRANCH_BOOLEAN_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int booleanBlockIndex = _valueReader.AsInt32;
                    var booleanBlockVariableId = _valueReader.AsUInt32;
                    bool negateCondition = _valueReader.AsBool;
                    if (CommandManager.Instance.BooleanVariables[booleanBlockVariableId].Value != negateCondition)
                    {
                        _stack.Head.Branch(booleanBlockIndex);
                    }
                    break;
                // Conditional call: on a match, the read value is pushed as a list, as CMD_CALL
                // does; otherwise execution continues in the current list.
                case CommandCode.CMD_CALL_RELATIVE_READ_PORT_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int relativePosition = _valueReader.AsInt32;
                    var callConditionValue = _valueReader.AsUInt32;
                    int callPortAddress = _valueReader.AsInt32;
                    var callPortValue = PortSysOperations.Instance.ReadPort((IOPort)callPortAddress);
                    bool callIsNegative = _valueReader.AsBool;
                    bool callCompareAsMask = _valueReader.AsBool;
                    uint callMask = _valueReader.HasNext ? _valueReader.AsUInt32 : uint.MaxValue;
                    {
                        if (evaluateCondition(callConditionValue, (int)callPortValue, callCompareAsMask, callIsNegative, callMask))
                        {
                            _stack.Push(relativePosition);
                        }
                    }
                    break;
                case CommandCode.CMD_CALL_RELATIVE_BOOLEAN_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int callBooleanRelativePosition = _valueReader.AsInt32;
                    var callBooleanVariableId = _valueReader.AsUInt32;
                    bool callBooleanIsNegative = _valueReader.AsBool;
                    if (CommandManager.Instance.BooleanVariables[callBooleanVariableId].Value != callBooleanIsNegative)
                    {
                        _stack.Push(callBooleanRelativePosition);
                    }
                    break;
                // Drop variants remove the current list before pushing the target, so the target
                // takes its place instead of running on top of it.
                case CommandCode.CMD_BRANCH_RELATIVE_READ_PORT_CONDITION_WITH_DROP:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int droppedBranchPosition = _valueReader.AsInt32;
                    var droppedConditionValue = _valueReader.AsUInt32;
                    int droppedPortAddress = _valueReader.AsInt32;
                    var droppedValue = PortSysOperations.Instance.ReadPort((IOPort)droppedPortAddress);
                    bool droppedIsNegative = _valueReader.AsBool;
                    bool droppedCompareAsMask = _valueReader.AsBool;
                    var droppedMask = _valueReader.HasNext ? _valueReader.AsUInt32 : uint.MaxValue;
                    {
                        if (evaluateCondition(droppedConditionValue, (int)droppedValue, droppedCompareAsMask, droppedIsNegative, droppedMask))
                        {
                            _stack.RemoveAndNotify();
                            _stack.Push(droppedBranchPosition);
                        }
                    }
                    break;
                case CommandCode.CMD_BRANCH_RELATIVE_BOOLEAN_CONDITION_WITH_DROP:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int localDroppedIndex = _valueReader.AsInt32;
                    var localIDDropped = _valueReader.AsUInt32;
                    bool localIsDroppedNegative = _valueReader.AsBool;
                    if (CommandManager.Instance.BooleanVariables[localIDDropped].Value != localIsDroppedNegative)
                    {
                        _stack.RemoveAndNotify();
                        _stack.Push(localDroppedIndex);
                    }
                    break;

                // Unconditional form of the drop: the head list is replaced by the list read from
                // the parameter.
                case CommandCode.CMD_BRANCH_RELATIVE_WITH_DROP:
                    _stack.RemoveAndNotify();
                    _stack.Push(_valueReader.AsInt32);
                    break;

                // Switch on a port value. The parameters are the port address, a flag that picks
                // the PerformSwitch overload, and an optional mask applied before the lookup.
                case CommandCode.CMD_SWITCH_READ_PORT_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    int switchPortAddress = _valueReader.AsInt32;
                    uint switchPortValue = PortSysOperations.Instance.ReadPort((IOPort)switchPortAddress);
                    bool removeListBeforeBranching = _valueReader.AsBool;
                    uint switchMask = _valueReader.HasNext ? _valueReader.AsUInt32 : uint.MaxValue;
                    // The flag selects between the uint and int overloads of PerformSwitch. Both
                    // report through clearList whether the current list is removed before the
                    // target is pushed.
                    int switchTargetIndex = removeListBeforeBranching ?
                        _stack.Head.PerformSwitch(switchPortValue & switchMask, out bool clearList) :
                        _stack.Head.PerformSwitch((int)(switchPortValue & switchMask), out clearList);
                    // A negative index means there is no target, so the stack is left alone and
                    // the next command of the current list follows.
                    if (switchTargetIndex >= 0)
                    {
                        if (clearList)
                        {
                            _stack.RemoveAndNotify();
                        }

                        _stack.Push(switchTargetIndex);
                    }
                    break;
                case CommandCode.CMD_SWITCH_BOOLEAN_CONDITION:
                    macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                    macroVectorExecutor.cmdEndOfListAndWait(null, 0x0180_0100);
                    // The first parameter is read only to move the reader past it; the switch
                    // value comes from the integer variable named by the second parameter.
                    _ = _valueReader.AsInt32;
                    var integerVarId = _valueReader.AsUInt32;
                    int targetIndex = _stack.Head.PerformSwitch(
                        CommandManager.Instance.IntegerVariables[integerVarId].Value, out bool localClear);
                    if (targetIndex >= 0)
                    {
                        if (localClear)
                        {
                            _stack.RemoveAndNotify();
                        }

                        _stack.Push(targetIndex);
                    }
                    break;

                // Absolute 2D moves take their Z from the remembered user Z and go through the
                // full transformation. Relative moves add a transformed offset to CmdPosition,
                // which is already in transformed coordinates, and leave the remembered Z
                // unchanged.
                case CommandCode.CMD_JUMPABS:
                    macroVectorExecutor.cmdJump(pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ)));
                    break;
                case CommandCode.CMD_JUMPREL:
                    macroVectorExecutor.cmdJump(macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D));
                    break;
                // Absolute 3D: the point's Z becomes the remembered Z before the point is
                // transformed.
                case CommandCode.CMD_JUMPABS_Z:
                    macroVectorExecutor.cmdJump(pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D)));
                    break;
                // Relative 3D: the offset's Z is added to the remembered Z, then the offset is
                // transformed with TransformRel and added to CmdPosition.
                case CommandCode.CMD_JUMPREL_Z:
                    macroVectorExecutor.cmdJump(macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D)));
                    break;

                // Mark variants compute their targets exactly as the jump variants above do and
                // differ only in the executor call.
                case CommandCode.CMD_MARKABS:
                    macroVectorExecutor.cmdMark(pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ)));
                    break;
                case CommandCode.CMD_MARKREL:
                    macroVectorExecutor.cmdMark(macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D));
                    break;
                case CommandCode.CMD_MARKABS_Z:
                    macroVectorExecutor.cmdMark(pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D)));
                    break;
                case CommandCode.CMD_MARKREL_Z:
                    macroVectorExecutor.cmdMark(macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D)));
                    break;

                // The parameters are a timeout and an optional flag that defaults to true.
                // Stop-MOTF entries are filtered out of the deferred commands, and the deferred
                // queue is processed before the wait is added to the controller with the scaled
                // jump speed.
                case CommandCode.CMD_WAIT_TIME_WITHOUT_MARK:
                    {
                        int waitTimeout = _valueReader.AsInt32;
                        bool stopMotf = _valueReader.HasNext ? _valueReader.AsBool : true/*ok*/;
                        macroVectorExecutor.FilterStopMotfFromDeferredCommands();
                        macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                        controller.AddWaitPart(pvm.ScaledJumpSpeed, stopMotf, waitTimeout);
                        break;
                    }
                // Parameters in order: distance, distance mode as an integer, timeout, and an
                // optional tracking flag that defaults to true.
                case CommandCode.CMD_WAIT_TIME_WITHOUT_MARK_MOTF:
                    {
                        double distance = _valueReader.AsDouble;
                        MotfDistanceMode mode = (MotfDistanceMode)_valueReader.AsInt32;
                        int motfTimeout = _valueReader.AsInt32;
                        bool stopMotf = _valueReader.HasNext ? _valueReader.AsBool : true/*ok*/;
                        macroVectorExecutor.FilterStopMotfFromDeferredCommands();
                        macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                        controller.AddWaitMotf(
                            distance: distance,
                            mode: mode,
                            stopSpeed: pvm.ScaledJumpSpeed,
                            shouldTrack: stopMotf,
                            timeout: motfTimeout);
                        break;
                    }
                // Only a timeout is read, and the queue is processed before the wait is added.
                case CommandCode.CMD_WAIT_MARKEND:
                    {
                        int markEndTimeout = _valueReader.AsInt32;
                        macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                        controller.AddWaitMark(markEndTimeout);
                        break;
                    }
                // All six parameters are required here, mask included; unlike the port-condition
                // commands, there is no all-bits default.
                case CommandCode.CMD_WAIT_IO:
                    {
                        uint addr = _valueReader.AsUInt32;
                        IOPort ioPort = (IOPort)_valueReader.AsInt32;
                        bool isEqualityTest = _valueReader.AsBool;
                        bool ioIsNegativeCondition = _valueReader.AsBool;
                        uint ioMask = _valueReader.AsUInt32;
                        int ioTimeout = _valueReader.AsInt32;
                        macroVectorExecutor.ProcessSkyTurningOffAndDeferredQueue(true);
                        controller.AddWaitInput(addr, ioPort, isEqualityTest, ioIsNegativeCondition, ioMask, ioTimeout);
                        break;
                    }

                // For arcs, ellipses and elliptic curves, the variable named center holds the
                // start position minus the center, in transformed coordinates. Example with the
                // identity transformation: CmdPosition (10, 0, 0) and an absolute center (4, 0, 0)
                // give (6, 0, 0). The relative form reads the offset to the center, (-6, 0, 0),
                // and its negation gives the same (6, 0, 0).
                case CommandCode.CMD_PARAM_ARC_CENTER_ABSOLUTE_2D:
                    {
                        Point3D center = macroVectorExecutor.CmdPosition - pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        // CmdPosition is passed by ref as a field, and the double parameter that
                        // follows the center point is read while this argument list is evaluated.
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromCircularHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ARC_CENTER_RELATIVE_2D:
                    {
                        Point3D center = -pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromCircularHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ARC_CENTER_ABSOLUTE_Z:
                    {
                        Point3D center = macroVectorExecutor.CmdPosition - pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromCircularHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ARC_CENTER_RELATIVE_Z:
                    {
                        Point3D center = -pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromCircularHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble));
                    }
                    break;

                // The three doubles are read left to right in argument order, so their order in
                // the command matches the order of FromEllipticalHelixParameters' trailing
                // parameters.
                case CommandCode.CMD_PARAM_ELLIPSE_CENTER_ABSOLUTE_2D:
                    {
                        Point3D center = macroVectorExecutor.CmdPosition - pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticalHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ELLIPSE_CENTER_RELATIVE_2D:
                    {
                        Point3D center = -pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticalHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ELLIPSE_CENTER_ABSOLUTE_Z:
                    {
                        Point3D center = macroVectorExecutor.CmdPosition - pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticalHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ELLIPSE_CENTER_RELATIVE_Z:
                    {
                        Point3D center = -pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticalHelixParameters(
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;

                // Elliptic curves also receive the composite transformation and its inverse by
                // ref, alongside the same start-minus-center vector that the arc cases use.
                case CommandCode.CMD_PARAM_ELLIPTIC_CENTER_ABSOLUTE_2D:
                    {
                        Point3D center = macroVectorExecutor.CmdPosition - pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticCurveParameters(
                            ref pvm.CompositeTransformation,
                            ref pvm.CompositeTransformationInversed,
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ELLIPTIC_CENTER_RELATIVE_2D:
                    {
                        Point3D center = -pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticCurveParameters(
                            ref pvm.CompositeTransformation,
                            ref pvm.CompositeTransformationInversed,
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ELLIPTIC_CENTER_ABSOLUTE_Z:
                    {
                        Point3D center = macroVectorExecutor.CmdPosition - pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticCurveParameters(
                            ref pvm.CompositeTransformation,
                            ref pvm.CompositeTransformationInversed,
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;
                case CommandCode.CMD_PARAM_ELLIPTIC_CENTER_RELATIVE_Z:
                    {
                        Point3D center = -pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(GeneralEllipse.FromEllipticCurveParameters(
                            ref pvm.CompositeTransformation,
                            ref pvm.CompositeTransformationInversed,
                            ref macroVectorExecutor.CmdPosition,
                            ref center,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble,
                            _valueReader.AsDouble));
                    }
                    break;

                // Three axis vectors are transformed as directions with TransformRel and form a
                // 4x3 matrix together with CmdPosition, and the final double gives the turns. The
                // remembered Z is not touched.
                case CommandCode.CMD_PARAM_HELIX:
                    {
                        Point3D axis1 = pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D);
                        Point3D axis2 = pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D);
                        Point3D axis3 = pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D);
                        macroVectorExecutor.cmdParametrizedGeometry(new GeneralEllipse
                        {
                            Transformation = new Matrix4x3(
                                ref axis1,
                                ref axis2,
                                ref axis3,
                                ref macroVectorExecutor.CmdPosition),
                            Turns = _valueReader.AsDouble,
                        });
                    }
                    break;

                // The parameters are the control point, then the end point. In the 2D forms both
                // points share the remembered Z, and it is not changed.
                case CommandCode.CMD_QUADBEZIER_ABSOLUTE_2D:
                    {
                        Point3D control = pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        Point3D end = pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromQuadraticBezierControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref end,
                            ref control));
                    }
                    break;
                case CommandCode.CMD_QUADBEZIER_RELATIVE_2D:
                    {
                        Point3D control = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        Point3D end = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromQuadraticBezierControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref end,
                            ref control));
                    }
                    break;
                case CommandCode.CMD_QUADBEZIER_ABSOLUTE_Z:
                    {
                        // Only the end point goes through setZ, so the remembered Z follows the
                        // end point.
                        Point3D control = pvm.CompositeTransformation.Transform(_valueReader.AsPoint3D);
                        Point3D end = pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromQuadraticBezierControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref end,
                            ref control));
                    }
                    break;
                // The control point and the end point are both relative to the same start
                // position, not to each other, and only the end point's Z is added to the
                // remembered Z.
                case CommandCode.CMD_QUADBEZIER_RELATIVE_Z:
                    {
                        Point3D control = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D);
                        Point3D end = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D));
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromQuadraticBezierControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref end,
                            ref control));
                    }
                    break;
                // The parameter order is end, first control, second control, while
                // FromControlPoints takes start, control1, control2, end. Reordering these reads
                // would swap the curve's points.
                case CommandCode.CMD_CUBICBEZIER_ABSOLUTE_2D:
                    {
                        Point3D end = pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        Point3D control1 = pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        Point3D control2 = pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ));
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref control1,
                            ref control2,
                            ref end));
                    }
                    break;
                case CommandCode.CMD_CUBICBEZIER_RELATIVE_2D:
                    {
                        Point3D end = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        Point3D control1 = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        Point3D control2 = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D);
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref control1,
                            ref control2,
                            ref end));
                    }
                    break;
                // setZ is applied to the end point, which is read first, so the remembered Z
                // follows the end point, as in the quadratic case.
                case CommandCode.CMD_CUBICBEZIER_ABSOLUTE_Z:
                    {
                        Point3D end = pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D));
                        Point3D control1 = pvm.CompositeTransformation.Transform(_valueReader.AsPoint3D);
                        Point3D control2 = pvm.CompositeTransformation.Transform(_valueReader.AsPoint3D);
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref control1,
                            ref control2,
                            ref end));
                    }
                    break;
                // All three relative points are measured from the start position, and the end
                // point's Z is added to the remembered Z.
                case CommandCode.CMD_CUBICBEZIER_RELATIVE_Z:
                    {
                        Point3D end = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D));
                        Point3D control1 = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D);
                        Point3D control2 = macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D);
                        macroVectorExecutor.cmdParametrizedGeometry(CubicBezier.FromControlPoints(
                            ref macroVectorExecutor.CmdPosition,
                            ref control1,
                            ref control2,
                            ref end));
                    }
                    break;

                // Start and target positions are followed by the power array and an optional
                // channel that defaults to POWER_P1. The channel integer is cast to byte first, so
                // only its low 8 bits count: 258 selects the same channel as 2.
                case CommandCode.CMD_PIXELARRAY_ABSOLUTE_2D:
                    macroVectorExecutor.cmdBitmap(
                        startPosition: pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ)),
                        targetPosition: pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ)),
                        powerValues: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;
                // Both relative points are offsets from the same CmdPosition, the position before
                // this command.
                case CommandCode.CMD_PIXELARRAY_RELATIVE_2D:
                    macroVectorExecutor.cmdBitmap(
                        startPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D),
                        targetPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D),
                        powerValues: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;
                // Only the target point sets the remembered Z; the start point's Z is used as
                // given.
                case CommandCode.CMD_PIXELARRAY_ABSOLUTE_Z:
                    macroVectorExecutor.cmdBitmap(
                        startPosition: pvm.CompositeTransformation.Transform(_valueReader.AsPoint3D),
                        targetPosition: pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D)),
                        powerValues: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;
                case CommandCode.CMD_PIXELARRAY_RELATIVE_Z:
                    macroVectorExecutor.cmdBitmap(
                        startPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D),
                        targetPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D)),
                        powerValues: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;

                // Same as the pixel arrays, but with a second array of exposure times read after
                // the power values.
                case CommandCode.CMD_POINT_AND_SHOOT_ABSOLUTE_2D:
                    macroVectorExecutor.cmdPointAndShoot(
                        startPosition: pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ)),
                        targetPosition: pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ)),
                        powerValues: _valueReader.AsArray,
                        exposureTimes: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;
                case CommandCode.CMD_POINT_AND_SHOOT_RELATIVE_2D:
                    macroVectorExecutor.cmdPointAndShoot(
                        startPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D),
                        targetPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint2D),
                        powerValues: _valueReader.AsArray,
                        exposureTimes: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;
                case CommandCode.CMD_POINT_AND_SHOOT_ABSOLUTE_Z:
                    macroVectorExecutor.cmdPointAndShoot(
                        startPosition: pvm.CompositeTransformation.Transform(_valueReader.AsPoint3D),
                        targetPosition: pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D)),
                        powerValues: _valueReader.AsArray,
                        exposureTimes: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;
                case CommandCode.CMD_POINT_AND_SHOOT_RELATIVE_Z:
                    macroVectorExecutor.cmdPointAndShoot(
                        startPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(_valueReader.AsPoint3D),
                        targetPosition: macroVectorExecutor.CmdPosition + pvm.CompositeTransformation.TransformRel(addZ(_valueReader.AsPoint3D)),
                        powerValues: _valueReader.AsArray,
                        exposureTimes: _valueReader.AsArray,
                        powerTargetChannel: _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;

                // The array is not converted here. The extractor goes to the executor and converts
                // records only as they are enumerated, so the 2D form uses the remembered Z
                // current at that time, while the optional channel is read now.
                case CommandCode.CMD_JUMPANDDRILL_ABSOLUTE_2D:
                    macroVectorExecutor.cmdJumpAndShoot(new ExtractJumpAndShootAbs2D { commandExecutor = this, Array = _valueReader.AsArray },
                        _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;
                case CommandCode.CMD_JUMPANDDRILL_ABSOLUTE_Z:
                    macroVectorExecutor.cmdJumpAndShoot(new ExtractJumpAndShootAbs3D { commandExecutor = this, Array = _valueReader.AsArray },
                        _valueReader.HasNext ? (PowerChannels)(byte)_valueReader.AsInt32 : PowerChannels.POWER_P1);
                    break;

                // Position arrays are also converted as they are enumerated; the 3D form updates
                // the remembered Z for each point it yields.
                case CommandCode.CMD_POSARRAY_ABSOLUTE_2D:
                    macroVectorExecutor.cmdPositionArray(new ExtractAbsPos2D { commandExecutor = this, Array = _valueReader.AsArray });
                    break;
                case CommandCode.CMD_POSARRAY_ABSOLUTE_Z:
                    macroVectorExecutor.cmdPositionArray(new ExtractAbsPos3D { commandExecutor = this, Array = _valueReader.AsArray });
                    break;

                // The 2D form uses the remembered Z, and the 3D form sets it from the given point.
                case CommandCode.CMD_MARKONTHEFLY_ABSOLUTE_2D:
                    macroVectorExecutor.cmdStopMotf(pvm.CompositeTransformation.Transform(_valueReader.AsPoint2DCast3D(currentUserPositionZ)));
                    break;
                case CommandCode.CMD_MARKONTHEFLY_ABSOLUTE_Z:
                    macroVectorExecutor.cmdStopMotf(pvm.CompositeTransformation.Transform(setZ(_valueReader.AsPoint3D)));
                    break;

                // The parameters are the magnification, then a flag. With the flag clear, the
                // value is applied now; with it set, the whole command, parameters included, goes
                // to the deferred queue instead.
                case CommandCode.CMD_MAGNIFICATION_ABSOLUTE:
                    {
                        double magnification = _valueReader.AsDouble;
                        if (!_valueReader.AsBool) // compare_only is false
                        {
                            macroVectorExecutor.cmdMagnification(magnification);
                        }
                        else
                        {
                            macroVectorExecutor.EnqueueDeferredCommand(command);
                        }
                    }
                    break;
                // The relative form adds the delta to ControllerMagnification: 1.0 plus 0.25
                // applies 1.25.
                case CommandCode.CMD_MAGNIFICATION_RELATIVE:
                    {
                        double delta = _valueReader.AsDouble;
                        if (!_valueReader.AsBool) // compare_only is false
                        {
                            macroVectorExecutor.cmdMagnification(macroVectorExecutor.ControllerMagnification + delta);
                        }
                        else
                        {
                            macroVectorExecutor.EnqueueDeferredCommand(command);
                        }
                    }
                    break;


                case CommandCode.CMD_SKYWRITING_MODE:
                    pvm.Config.SkyWriting.Mode = (SkyWritingMode)_valueReader.AsInt32;
                    break;
                // The config keeps the raw angle and pvm keeps an AngleThreshold built from it;
                // both are written so they agree.
                case CommandCode.CMD_SKYWRITING_PARAMETERS_UPDATE:
                    {
                        double skyWritingMinCoH = _valueReader.AsDouble;
                        pvm.Config.SkyWriting.MinCoH = skyWritingMinCoH;
                        pvm.SkyWritingMinCoH = new AngleThreshold(skyWritingMinCoH);
                        break;
                    }
                case CommandCode.CMD_SKYWRITING_SET_MERGED_EXTENSIONS_MAX_COH:
                    {
                        double skyWritingMergedExtensionsMaxCoH = _valueReader.AsDouble;
                        pvm.Config.SkyWriting.MergedExtensionsMaxCoH = skyWritingMergedExtensionsMaxCoH;
                        pvm.SkyWritingMergedExtensionsMaxCoH = new AngleThreshold(skyWritingMergedExtensionsMaxCoH);
                        break;
                    }

                // Resets the transformation to identity before scaling, so any earlier rotation,
                // matrix or offset held in it is replaced. The composite transformation is rebuilt
                // so that later commands see the change.
                case CommandCode.CMD_SCALE_ABSOLUTE:
                    pvm.Config.Transformation.SetIdentity();
                    pvm.Config.Transformation.Scale(_valueReader.AsPoint2D);
                    pvm.UpdateCompositeTransformation();
                    break;
                // Two arrays follow: the first fills _A and the second fills _b, entry by entry up
                // to each target array's length. The values go into the arrays held by the
                // config's transformation, then the composite is rebuilt.
                case CommandCode.CMD_MATRIX_HMS:
                    Transform3D transformation = pvm.Config.Transformation;
                    ArrayValue matrix_entries = _valueReader.AsArray;
                    {
                        for (int i = 0; i < transformation._A.Length; i++)
                        {
                            transformation._A[i] = matrix_entries.AsDouble(i);
                        }
                        matrix_entries = _valueReader.AsArray;
                        for (int i = 0; i < transformation._b.Length; i++)
                        {
                            transformation._b[i] = matrix_entries.AsDouble(i);
                        }

                        pvm.UpdateCompositeTransformation();
                    }
                    break;
                // Stores the heading scale in the config only.
                case CommandCode.CMD_HEADING_SCALE:
                    pvm.Config.HeadingScale = _valueReader.AsPoint3D;
                    break;
                // The composite is rebuilt so that later transforms include the new offset.
                case CommandCode.CMD_RASTER_OFFSET:
                    pvm.Config.TileOffset = _valueReader.AsDouble;
                    pvm.UpdateCompositeTransformation();
                    break;

                //
                // Unused commands, do nothing
                //
                case CommandCode.CMD_NVM_REINIT:
                case CommandCode.CMD_NVM_DOWNLOAD:
                case CommandCode.CMD_NVM_UPLOAD:
                case CommandCode.CMD_NVM_REINIT_IO:
                case CommandCode.CMD_CONSOLE_INIT: // not implemented
                case CommandCode.CMD_CONSOLE_KEY: // not implemented
                case CommandCode.CMD_CONSOLE_ANALOG_IN: // not implemented
                case CommandCode.CMD_CONSOLE_DEBUG: // not implemented
                case CommandCode.CMD_NOTIFICATION:
                    // These codes fall through to this break and are dropped, unlike codes without
                    // a case, which the default branch defers.
                    break;

                //
                // Commands potentially generating deferred motion
                //
                default:
                    // Every code without a case of its own is queued in MacroVectorExecutor
                    // without its parameters being read here.
                    macroVectorExecutor.EnqueueDeferredCommand(command);
                    break;
            }


            // Cancellation is checked once per command. The OperationCanceledException it throws
            // is not a stop reason, so it reaches the caller unwrapped.
            cancel.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Enumerator over an array of 2D points for cmdPositionArray. Index counts the points already
    /// yielded, so Current reads element Index - 1 and transforms it with the remembered Z at that
    /// moment.
    /// </summary>
    private struct ExtractAbsPos2D : IExtract<Point3D>
    {
        internal CommandExecutor commandExecutor;
        internal ArrayValue Array;
        internal int Index;

        /// <summary>
        /// Example: with Count 3, Index becomes 1, 2 and 3 and MoveNext returns true each time; at
        /// 4 it returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext() => ++Index <= this.Array.Count;
        public Point3D Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this.commandExecutor.pvm.CompositeTransformation.Transform(this.Array.AsPoint2DCast3D(this.Index - 1, this.commandExecutor.currentUserPositionZ));
        }
    }

    /// <summary>
    /// 3D counterpart: each Current calls setZ, so reading Current changes the executor's
    /// remembered Z, and once the last point is read it holds that point's Z.
    /// </summary>
    private struct ExtractAbsPos3D : IExtract<Point3D>
    {
        internal CommandExecutor commandExecutor;
        internal ArrayValue Array;
        internal int Index;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext() => ++Index <= this.Array.Count;
        public Point3D Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this.commandExecutor.pvm.CompositeTransformation.Transform(this.commandExecutor.setZ(this.Array.AsPoint3D(this.Index - 1)));
        }
    }

    /// <summary>
    /// Shared base of the extractors. Default implementations make Reset throw
    /// NotSupportedException, make Dispose do nothing, and make the non-generic Current return the
    /// typed Current boxed, so an extractor cannot be rewound and each struct supplies only
    /// MoveNext and Current.
    /// </summary>
    private interface IExtract<T> : IEnumerator<T>
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] void IEnumerator.Reset() => throw new NotSupportedException();
        object IEnumerator.Current => Current;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] void IDisposable.Dispose() { }
    }

    /// <summary>
    /// Records of four doubles: x, y, delay and exposure time. The position gets the remembered Z
    /// and the full transformation; delay and exposure pass through unchanged.
    /// </summary>
    private struct ExtractJumpAndShootAbs2D : IExtract<MacroVectorExecutor.JumpAndShootDataPoint>
    {
        internal CommandExecutor commandExecutor;
        internal ArrayValue Array;
        internal int Index;

        /// <summary>
        /// Index advances by 4 and points just past the current record. Example: Count 10 gives
        /// records at 0-3 and 4-7 (Index 4 and 8); then 12 &gt; 10 ends the pass, and the last two
        /// values are ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext() => (Index += 4) <= Array.Count;

        public MacroVectorExecutor.JumpAndShootDataPoint Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new() { Position = this.commandExecutor.pvm.CompositeTransformation.Transform(new Point3D(Array.AsDouble(Index - 4), Array.AsDouble(Index - 3), this.commandExecutor.currentUserPositionZ)), Delay = Array.AsDouble(Index - 2), ExposureTime = Array.AsDouble(Index - 1) };
        }
    }

    /// <summary>
    /// Records of five doubles: x, y, z, delay and exposure time. Each position read sets the
    /// remembered Z.
    /// </summary>
    private struct ExtractJumpAndShootAbs3D : IExtract<MacroVectorExecutor.JumpAndShootDataPoint>
    {
        internal CommandExecutor commandExecutor;
        internal ArrayValue Array;
        internal int Index;
        /// <summary>
        /// Same stride logic with 5: Count 10 yields two records, and Count 12 also yields two,
        /// leaving two values unused.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext() => (Index += 5) <= Array.Count;
        public MacroVectorExecutor.JumpAndShootDataPoint Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new() { Position = this.commandExecutor.pvm.CompositeTransformation.Transform(this.commandExecutor.setZ(new Point3D(Array.AsDouble(Index - 5), Array.AsDouble(Index - 4), Array.AsDouble(Index - 3)))), Delay = Array.AsDouble(Index - 2), ExposureTime = Array.AsDouble(Index - 1) };
        }
    }

    /// <summary>
    /// True only for a non-null exception that is neither a cancellation
    /// (OperationCanceledException or a subclass) nor matched by Engines.IsEbusyError. Only these
    /// exceptions are wrapped in ListExecutionException.
    /// </summary>
    internal static bool IsExceptionAStopReason(Exception ex) =>
        ex is not null &&
        ex is not OperationCanceledException &&
        !Engines.IsEbusyError(ex);

    /// <summary>
    /// Runs one list to completion and returns the callback's answer. The callback runs after the
    /// loop. When it returns true, a CMD_LIST_ID command carrying the last active list is deferred
    /// to MacroVectorExecutor; otherwise the end of all list execution is signalled with the last
    /// statistics.
    /// </summary>
    internal bool ProcessCommandListStack(int listId, CancellationToken cancel, Func<bool> finalizeAndReturnShouldContinueExecution)
    {
        // A stack that still holds lists is rejected before anything is pushed. This throw happens
        // outside the try, so the finally block does not clear the stack for it.
        if (_stack.Count > 0)
        {
            throw new Exception($"Internal error: List stack was already occupied while starting command list processing.");
        }
        // Statistics are reset once per run, before the first command executes.
        macroVectorExecutor.ClearStatistics();
        Command problemCommand = null;
        try
        {
            // force: true is passed for the starting list only; later pushes use the default.
            _stack.Push(listId, force: true);
            ProcessCommandLoop(listId, cancel);
            bool shouldContinueExecution = finalizeAndReturnShouldContinueExecution.Invoke();
            _stack.Head.SkipCommand();
            if (shouldContinueExecution)
            {
                // Built with CMD_LIST_ID and a single parameter, the last active list id, then
                // queued like any other deferred command.
                var continueCommand = CommandList.NewCommand(CommandCode.CMD_LIST_ID, 5);
                continueCommand.Init(CommandCode.CMD_LIST_ID);
                continueCommand.Add(_stack.LastActiveList);
                macroVectorExecutor.EnqueueDeferredCommand(continueCommand);
            }
            else
            {
                macroVectorExecutor.cmdCompleteEndOfAllListExecution(ListCommand.ListExecutor.Instance.LastExecutionStats, _stack.LastActiveList);
            }
            return shouldContinueExecution;
        }
        catch (ThreadAbortException)
        {
            // Rethrown before the general handler, so it is neither logged nor wrapped.
            throw;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "\"CommandExecutor\" encountered an error.");
            // The execution time from engine 0 is recorded even on failure, before the exception
            // leaves this method.
            ListCommand.ListExecutor.Instance.LastExecutionStats.ExecutionTime = this.controller.GetAbsoluteTotalTime(Engine.ENGINE0);
            // Wrapping happens inside the catch, before the finally clears the stack, so
            // WrapInListExecutionException still sees the head list and the CommandIndex where the
            // run stopped.
            if (IsExceptionAStopReason(ex))
            {
                throw WrapInListExecutionException(listId, this._stack, problemCommand, ex);
            }
            else
            {
                // Cancellations, errors matched by Engines.IsEbusyError and anything else that is
                // not a stop reason are rethrown with their original stack trace.
                throw;
            }
        }
        finally
        {
            // Runs on success and failure alike, leaving the stack empty for the check at the
            // start of the next run.
            _stack.Clear();
        }
    }

    /// <summary>
    /// Builds a ListExecutionException that describes where execution failed. With a non-empty
    /// stack it uses the head's list and CommandIndex; otherwise it falls back to the last active
    /// list. queuedListId, the list the run was started with, is stored next to the executing list.
    /// </summary>
    private static ListExecutionException WrapInListExecutionException(int queuedListId, ListCommand.ListStack _stack, Command problemCommand, Exception ex)
    {
        int execListId = _stack.LastActiveList;
        if (_stack.IsNotEmpty)
        {
            int cmdIndex = _stack.Head.CommandIndex;
            execListId = _stack.Head.ListID;
            try
            {
                // When a problem command is given, the entry at cmdIndex is fetched, and if it is
                // a different object the list is scanned backwards from cmdIndex. Any failure in
                // this lookup is swallowed so that a message is still produced.
                if (problemCommand != null)
                {
                    try
                    {
                        Command expectedCommand = CommandManager.Instance.listManager[execListId][cmdIndex]; // may throw KeyNotFoundException
                        if (expectedCommand != problemCommand) // list was apparently changed. Try to find nearest matching entry!
                        {
                            for (; cmdIndex >= 0; cmdIndex--)
                            {
                                if (CommandManager.Instance.listManager[execListId][cmdIndex] == expectedCommand)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // A cmdIndex of 0 or more yields the precise message; a scan that ran below 0
                // yields the fallback text.
                if (cmdIndex >= 0)
                {
                    return new ListExecutionException(queuedListId, execListId, $"ListID: {execListId}, CmdIndex: {cmdIndex} ({problemCommand})", ex);
                }
                else
                {
                    return new ListExecutionException(queuedListId, execListId, $"Failed to determine exact CmdIndex of problematic command: ListID: {execListId}, Problematic command: {problemCommand}", ex);
                }
            }
            catch (Exception)
            {
                // Any other failure while building the message still returns an exception that
                // quotes the list and index it tried.
                return new ListExecutionException(queuedListId, execListId, $"Failed to retrieve command from ListID: {execListId}, CmdIndex: {cmdIndex} (list may no longer exist)", ex);
            }
        }
        else
        {
            // With an empty stack, the message names only the last active list and, if one is
            // given, the problem command.
            if (problemCommand != null)
            {
                return new ListExecutionException(queuedListId, execListId, $"Failed to determine exact CmdIndex of problematic command: Last active list: {execListId}, Problematic command: {problemCommand}", ex);
            }
            else
            {
                return new ListExecutionException(queuedListId, execListId, $"Error on _stack", ex);
            }
        }
    }
}
