using System;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;
using System.Collections.Generic;

namespace OBNELIN.SPICE3.RTB.Dispatcher;

/// <summary>
/// Dispatcher class for RTB's variable manager.
/// Needed to manage scripting variables.
/// </summary>
[MsgPackRpcServiceContract]
public class VariableDispatcher
{
    /// <value>Create a boolean variable.</value>
    /// <param name="name">The variable's name.</param>
    /// <param name="id">The variable's id used for get/set as well as other methods.</param>
    /// <param name="initialValue">The initial value.</param>
    [MsgPackRpcMethod]
    public void CreateBooleanVariable(string name, UInt32 id, Boolean initialValue)
    {
        // The id is the key that every other call on this variable uses. Whether a duplicate id is
        // rejected depends on the collection's Add.
        CommandManager.Instance.BooleanVariables.Add(id, new CardVariable<Boolean>(name, initialValue));
    }

    /// <value>Removes a boolean variable.</value>
    /// <param name="id">The variable's id</param>
    /// <param name="fromDisk">Flag to indicate whether to also remove it from disk or not.</param>
    [MsgPackRpcMethod]
    public void DeleteBooleanVariable(UInt32 id, Boolean fromDisk)
    {
        // When fromDisk is false, only the in-memory variable is removed.
        CommandManager.Instance.BooleanVariables.Remove(id, fromDisk);
    }

    /// <summary>
    /// Loads a boolean variable's value from disk.
    /// </summary>
    /// <param name="id">The variable identification to be loaded.</param>
    [MsgPackRpcMethod]
    public void LoadBooleanVariable(UInt32 id)
    {
        CommandManager.Instance.BooleanVariables.Load(id);
    }

    /// <summary>
    /// Stores a boolean variable's value to disk.
    /// </summary>
    /// <param name="id">The variable identification to be stored.</param>
    [MsgPackRpcMethod]
    public void StoreBooleanVariable(UInt32 id)
    {
        CommandManager.Instance.BooleanVariables.Store(id);
    }

    /// <value>Checks if a variable with a specific id already exists.</value>
    /// <param name="id">The variable's id</param>
    /// <returns>True of already exists, false otherwise.</returns>
    [MsgPackRpcMethod]
    public Boolean ExistsBooleanVariable(UInt32 id)
    {
        return CommandManager.Instance.BooleanVariables.Exists(id);
    }

    /// <value>Retrieves a list of every stored (on disk) variable names.</value>
    /// <returns>List of all variable names stored on the card.</returns>
    [MsgPackRpcMethod]
    public List<String> GetStoredBooleanVariableNames()
    {
        return CommandManager.Instance.BooleanVariables.GetStoredNames();
    }

    /// <value>Gets a boolean variable from the card.</value>
    /// <param name="id">The variable's id</param>
    /// <returns>The boolean variable's value.</returns>
    [MsgPackRpcMethod]
    public Boolean GetBooleanVariableValue(UInt32 id)
    {
        // An unknown id fails at the indexer. Check ExistsBooleanVariable first to avoid that.
        return CommandManager.Instance.BooleanVariables[id].Value;
    }

    /// <value>Sets a boolean variable on the card.</value>
    /// <param name="id">The variable's id</param>
    /// <param name="value">The variable's new value.</param>
    [MsgPackRpcMethod]
    public void SetBooleanVariableValue(UInt32 id, Boolean value)
    {
        CommandManager.Instance.BooleanVariables[id].Value = value;
    }

    /// <value>Inverts a boolean-variable's value directly on the target.</value>
    /// <param name="id">The variable's id</param>
    [MsgPackRpcMethod]
    public void ToggleBooleanVariableValue(UInt32 id)
    {
        // The read and the write are two separate indexer accesses with no lock, so concurrent
        // calls can interleave between them.
        CommandManager.Instance.BooleanVariables[id].Value = !CommandManager.Instance.BooleanVariables[id].Value;
    }

    /// <value>Create an integer variable.</value>
    /// <param name="name">The variable's name.</param>
    /// <param name="id">The variable's id used for get/set as well as other methods.</param>
    /// <param name="initialValue">The initial value.</param>
    [MsgPackRpcMethod]
    public void CreateIntegerVariable(string name, UInt32 id, Int32 initialValue)
    {
        // Integer variables are kept in a collection separate from the boolean ones, so the same
        // id can exist in both.
        CommandManager.Instance.IntegerVariables.Add(id, new CardVariable<Int32>(name, initialValue));
    }

    /// <value>Removes an integer variable.</value>
    /// <param name="id">The variable's id</param>
    /// <param name="fromDisk">Flag to indicate whether to also remove it from disk or not.</param>
    [MsgPackRpcMethod]
    public void DeleteIntegerVariable(UInt32 id, Boolean fromDisk)
    {
        CommandManager.Instance.IntegerVariables.Remove(id, fromDisk);
    }

    /// <summary>
    /// Loads a integer variable's value from disk.
    /// </summary>
    /// <param name="id">The variable identification to be loaded.</param>
    [MsgPackRpcMethod]
    public void LoadIntegerVariable(UInt32 id)
    {
        CommandManager.Instance.IntegerVariables.Load(id);
    }

    /// <summary>
    /// Stores a integer variable's value to disk.
    /// </summary>
    /// <param name="id">The variable identification to be stored.</param>
    [MsgPackRpcMethod]
    public void StoreIntegerVariable(UInt32 id)
    {
        CommandManager.Instance.IntegerVariables.Store(id);
    }

    /// <value>Checks if a variable with a specific id already exists.</value>
    /// <param name="id">The variable's id</param>
    /// <returns>True of already exists, false otherwise.</returns>
    [MsgPackRpcMethod]
    public Boolean ExistsIntegerVariable(UInt32 id)
    {
        return CommandManager.Instance.IntegerVariables.Exists(id);
    }

    /// <value>Retrieves a list of every stored (on disk) variable names.</value>
    /// <returns>List of all variable names stored on the card.</returns>
    [MsgPackRpcMethod]
    public List<String> GetStoredIntegerVariableNames()
    {
        return CommandManager.Instance.IntegerVariables.GetStoredNames();
    }

    /// <value>Gets a integer variable from the card.</value>
    /// <param name="id">The variable's id</param>
    /// <returns>The integer variable's value.</returns>
    [MsgPackRpcMethod]
    public Int32 GetIntegerVariableValue(UInt32 id)
    {
        return CommandManager.Instance.IntegerVariables[id].Value;
    }

    /// <value>Sets a integer variable on the card.</value>
    /// <param name="id">The variable's id</param>
    /// <param name="value">The variable's new value.</param>
    [MsgPackRpcMethod]
    public void SetIntegerVariableValue(UInt32 id, Int32 value)
    {
        CommandManager.Instance.IntegerVariables[id].Value = value;
    }

    /// <value>Increments the variable directly on the card.</value>
    /// <param name="id">The variable's id</param>
    [MsgPackRpcMethod]
    public void IncrementIntegerVariableValue(UInt32 id)
    {
        // This is a read-modify-write through the indexer with no lock. Int32 arithmetic wraps
        // from MaxValue to MinValue unless the project enables checked arithmetic.
        CommandManager.Instance.IntegerVariables[id].Value++;
    }

    /// <value>Decrements the variable directly on the card.</value>
    /// <param name="id">The variable's id</param>
    [MsgPackRpcMethod]
    public void DecrementIntegerVariableValue(UInt32 id)
    {
        CommandManager.Instance.IntegerVariables[id].Value--;
    }

    /// <value>Create a boolean variable with signal-capabilities.</value>
    /// <param name="name">The variable's name.</param>
    /// <param name="id">The variable's id used for get/set as well as other methods.</param>
    /// <param name="initialValue">The initial value.</param>
    /// <param name="autoReset">The auto-reset flag defines whether it should behave like a signal/pulse.
    ///                         If set to "true" it will be reset automatically when waiting via WaitForSignal or IsSet.
    ///                         Hence, WaitForSignal or IsSet will only return "true" once per signal.
    ///                         If set to "false" it will simply be a "non-persistent" boolean.
    ///                         Hence, "SetSignalValue" + "WaitForSignal" will also be executable when separated.
    /// </param>
    [MsgPackRpcMethod]
    public void CreateSignal(string name, UInt32 id, Boolean initialValue, Boolean autoReset)
    {
        // The auto-reset flag is stored as ExtraParam and is read back by
        // IsSignalAutoResetEnabled.
        CommandManager.Instance.Signals.Add(id, new ExtendedCardVariable<Boolean>(name, initialValue, autoReset));
    }

    /// <value>Removes a signal.</value>
    /// <param name="id">The variable's id</param>
    /// <param name="fromDisk">Flag to indicate whether to also remove it from disk or not.</param>
    [MsgPackRpcMethod]
    public void DeleteSignal(UInt32 id, Boolean fromDisk)
    {
        CommandManager.Instance.Signals.Remove(id, fromDisk);
    }

    /// <summary>
    /// Loads a signal's value from disk.
    /// </summary>
    /// <param name="id">The signal identification to be loaded.</param>
    [MsgPackRpcMethod]
    public void LoadSignal(UInt32 id)
    {
        CommandManager.Instance.Signals.Load(id);
    }

    /// <summary>
    /// Stores a signal's value to disk.
    /// </summary>
    /// <param name="id">The signal identification to be stored.</param>
    [MsgPackRpcMethod]
    public void StoreSignal(UInt32 id)
    {
        CommandManager.Instance.Signals.Store(id);
    }

    /// <value>Checks if a signal with a specific id already exists.</value>
    /// <param name="id">The signal's id</param>
    /// <returns>True of already exists, false otherwise.</returns>
    [MsgPackRpcMethod]
    public Boolean ExistsSignal(UInt32 id)
    {
        return CommandManager.Instance.Signals.Exists(id);
    }

    /// <value>Retrieves a list of every stored (on disk) signal names.</value>
    /// <returns>List of all signal names stored on the card.</returns>
    [MsgPackRpcMethod]
    public List<String> GetStoredSignalNames()
    {
        return CommandManager.Instance.Signals.GetStoredNames();
    }

    /// <value>Sets a signal's value (but performs "PulseAll" to wake threads if necessary independent of the value).</value>
    /// <param name="id">The variable's id</param>
    /// <param name="value">The variable's new value.</param>
    [MsgPackRpcMethod]
    public void SetSignalValue(UInt32 id, Boolean value)
    {
        // The value is written and waiters are pulsed under the same monitor. A waiter that wakes
        // therefore sees the new value, and no pulse can fall between its check and its wait.
        lock (CommandManager.Instance.SignalMonitor)
        {
            CommandManager.Instance.Signals[id].Value = value;
            // All waiters are woken even when the value is false. Each one has to re-check its own
            // signal.
            System.Threading.Monitor.PulseAll(CommandManager.Instance.SignalMonitor);
        }
    }

    /// <value>Gets a signal's auto-reset value from the card.</value>
    /// <param name="id">The variable's id</param>
    /// <returns>The signal's auto-reset value.</returns>
    [MsgPackRpcMethod]
    public Boolean IsSignalAutoResetEnabled(UInt32 id)
    {
        // ExtraParam holds the autoReset argument given to CreateSignal.
        return CommandManager.Instance.Signals[id].ExtraParam;
    }

    /// <value>Gets a signal's value from the card.</value>
    /// <param name="id">The variable's id</param>
    /// <returns>The signal's value.</returns>
    [MsgPackRpcMethod]
    public Boolean IsSignalSet(UInt32 id)
    {
        // This is a plain read. Unlike waiting on the signal, it does not clear an auto-reset
        // signal here.
        return CommandManager.Instance.Signals[id].Value;
    }

    /// <value>Create an integer mark counter.</value>
    /// <param name="name">The variable's name.</param>
    /// <param name="id">The mark counter's id.</param>
    /// <param name="initialValue">The initial value.</param>
    [MsgPackRpcMethod]
    public void CreateMarkCounter(string name, UInt32 id, Int32 initialValue)
    {
        // Mark counters use the same CardVariable<Int32> type as integer variables but live in
        // their own collection.
        CommandManager.Instance.MarkCounters.Add(id, new CardVariable<Int32>(name, initialValue));
    }

    /// <value>Removes an mark counter.</value>
    /// <param name="id">The variable's id</param>
    /// <param name="fromDisk">Flag to indicate whether to also remove it from disk or not.</param>
    [MsgPackRpcMethod]
    public void DeleteMarkCounter(UInt32 id, Boolean fromDisk)
    {
        CommandManager.Instance.MarkCounters.Remove(id, fromDisk);
    }

    /// <summary>
    /// Loads the mark counter from disk.
    /// </summary>
    /// <param name="id">The variable identification to be loaded.</param>
    [MsgPackRpcMethod]
    public void LoadMarkCounter(UInt32 id)
    {
        CommandManager.Instance.MarkCounters.Load(id);
    }

    /// <summary>
    /// Stores the mark counter to disk.
    /// </summary>
    /// <param name="id">The variable identification to be stored.</param>
    [MsgPackRpcMethod]
    public void StoreMarkCounter(UInt32 id)
    {
        CommandManager.Instance.MarkCounters.Store(id);
    }

    /// <value>Checks if a mark counter with a specific id already exists.</value>
    /// <param name="id">The mark counter's id.</param>
    /// <returns>True of already exists, false otherwise.</returns>
    [MsgPackRpcMethod]
    public Boolean ExistsMarkCounter(UInt32 id)
    {
        return CommandManager.Instance.MarkCounters.Exists(id);
    }

    /// <value>Retrieves a list of every stored (on disk) mark counter names.</value>
    /// <returns>List of all mark counter names stored on the card.</returns>
    [MsgPackRpcMethod]
    public List<String> GetStoredMarkCounterNames()
    {
        return CommandManager.Instance.MarkCounters.GetStoredNames();
    }

    /// <value>Gets a mark counter from the card.</value>
    /// <param name="id">The mark counter's id.</param>
    /// <returns>The mark counter's value.</returns>
    [MsgPackRpcMethod]
    public Int32 GetMarkCounterValue(UInt32 id)
    {
        return CommandManager.Instance.MarkCounters[id].Value;
    }

    /// <value>Sets a mark counter on the card.</value>
    /// <param name="id">The mark counter's id.</param>
    /// <param name="value">The mark counter's new value.</param>
    [MsgPackRpcMethod]
    public void SetMarkCounterValue(UInt32 id, Int32 value)
    {
        CommandManager.Instance.MarkCounters[id].Value = value;
    }

    /// <value>Gets a mark counter from the card and resets it at the same time</value>
    /// <param name="id">The mark counter's id.</param>
    /// <returns>The mark counter's value.</returns>
    [MsgPackRpcMethod]
    public Int32 GetAndResetMarkCounterValue(UInt32 id)
    {
        // The read and the reset are not atomic. An increment made between the two steps is lost.
        Int32 reval = CommandManager.Instance.MarkCounters[id].Value;

        // The counter always resets to zero, not to its initial value.
        CommandManager.Instance.MarkCounters[id].Value = 0;

        return (reval);
    }

    /// <summary>
    /// Get the format of .NET http://msdn.microsoft.com/library/8kb3ddd4.aspx
    /// </summary>
    /// <returns>Format string.</returns>
    [MsgPackRpcMethod]
    public string GetMarkTimeFormat()
    {
        // The format is kept in SystemClock, so it is shared by every connection.
        return SystemClock.FormatString;
    }

    /// <summary>
    /// Set the format of .NET http://msdn.microsoft.com/library/8kb3ddd4.aspx that's used when sending marks -> MTS.
    /// </summary>
    /// <param name="format">New format string.</param>
    [MsgPackRpcMethod]
    public void SetMarkTimeFormat(string format)
    {
        // The new format is applied to all later mark timestamps for every client.
        SystemClock.SetMarkTimeFormat(format);
    }
}
