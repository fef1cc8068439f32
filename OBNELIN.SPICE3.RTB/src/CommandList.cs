/*
 * Keeps lists of commands drawn from static pools, with a use count on each command so that one
 * command can sit in several lists and returns to the pool only when the last holder releases it.
 * Create takes a list from the list pool and resets it, NewCommand and UnpackCommand take payload
 * buffers of up to 512 bytes from a byte-array pool and allocate larger ones, and MarkUnused
 * releases every command and hands the list back. SetExecuting and SetNotExecuting bracket a run:
 * in between, Add and AddRange throw, and each SetExecuting counts against ExecutionLimit. Load
 * falls back to BinaryFormatter when the first read throws SerializationException.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.CompilerServices;

using NLog;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB {

  [Serializable()]
  public class CommandList : Spice3CommandList {
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds at most 1,000,000 commands and starts with 1,000,000 / 4 = 250,000.
    /// </summary>
    private static readonly ObjectPool<Command> _commandPool = new ObjectPool<Command>(maxSize: CommandList._maxCommandObjectPoolSize, initialSize: CommandList._maxCommandObjectPoolSize / 4);
    private static readonly ObjectPool<CommandList> _commandListPool = new ObjectPool<CommandList>(maxSize: 100, initialSize: 10);
    /// <summary>
    /// Pools arrays of up to 512 bytes, with at most 250,000 arrays per size bucket.
    /// </summary>
    private static readonly ArrayPool<byte> _byteArrayPool = ArrayPool<byte>.Create(maxArrayLength: CommandList._poolMaxArrayLength, maxArraysPerBucket: CommandList._maxCommandObjectPoolSize / 4);

    private readonly object _unusedLock = new object();

    /// <summary>
    /// Setting a limit also restarts the count, so a new limit always starts from zero runs.
    /// </summary>
    internal int ExecutionLimit {
      get => base.ExecutionLimit;
      set {
        base.ExecutionLimit = value;
        _executionCount = 0;
      }
    }
    internal bool IsExecuting => _isExecuting;
    internal bool LimitReached => _executionCount >= ExecutionLimit;
    /// <summary>
    /// A negative limit, -1 after init, means no limit.
    /// </summary>
    internal bool HasLimit => ExecutionLimit >= 0;

    const int _maxCommandObjectPoolSize = 1000000;
    const int _poolMaxArrayLength = 512;
    volatile bool _isExecuting;
    volatile int _executionCount;

    public CommandList() : base(CommandList._poolMaxArrayLength) {
      init();
    }


    public CommandList(int capacity) : base(capacity) {
      init();
    }






    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CommandList Create() {
      CommandList cl = _commandListPool.GetOrCreate();
      cl.init();
      return cl;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CommandList Create(int capacity) {
      CommandList cl = _commandListPool.GetOrCreate();
      if (cl.Capacity < capacity)
        cl.Capacity = capacity;
      cl.init();
      return cl;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static CommandList Create(List<Command> c) {
      CommandList cl = Create();
      cl.AddRange(c);
      return cl;
    }

    /// <summary>
    /// Each slot is set to default before its command is released, so the pooled list keeps no
    /// reference to a command that may be reused elsewhere; the list itself goes back to the pool
    /// outside the lock.
    /// </summary>
    internal void MarkUnused() {
      lock (_unusedLock) {
        for (int i = 0; i < Count; i++) {
          Command command = this[i];
          this[i] = default;
          MarkCommandUnused(command);
        }
        Clear();
      }
      _commandListPool.InsertOrDispose(this);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckExecutionLimit() {
      // The count only grows while a limit is set, and it grows before the compare: with limit 2
      // the first and second calls pass with counts 1 and 2, and the third reaches 3 and throws.
      if (ExecutionLimit >= 0 && ++_executionCount > ExecutionLimit)
        throw new ListExecutionException(-1, -1, $"ExecutionLimit of {ExecutionLimit} was already reached!");
    }



    /// <summary>
    /// Gives a ref to the private _usedCount field, so the Interlocked calls below can change it in
    /// place.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_usedCount")]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static extern ref int GetInstanceField(RawCommand @this);



    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "_protectedCommand")]
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static extern ref bool GetProtectedCommandField(RawCommand @this);



    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Command NewCommand() {
      Command cmd = _commandPool.GetOrCreate();
      // A pooled command may still carry state from its last use, so it is cleared before it is
      // handed out.
      cmd.Clear();
      return cmd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Command NewCommand(CommandCode cmd) {
      Command newCmd = NewCommand();
      newCmd.Init(cmd);
      return newCmd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Command NewCommand(CommandCode cmd, int payloadLen) {
      Command newCmd = NewCommand();

      byte[] payload;
      // Rent returns an array at least payloadLen long, possibly longer, so Payload.Length may
      // exceed the requested length.
      if (payloadLen <= CommandList._poolMaxArrayLength)
        payload = _byteArrayPool.Rent(payloadLen);
      else
        payload = new byte[payloadLen];

      newCmd.Init(cmd, payload);
      newCmd.ClearValues();
      return newCmd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int IncrementUsedCount(Command cmd) {
      // Interlocked keeps the count exact when several lists add or release the same command at
      // once.
      return Interlocked.Increment(ref GetInstanceField(cmd));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int DecrementUsedCount(Command cmd) {
      return Interlocked.Decrement(ref GetInstanceField(cmd));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool DecrementUsedCountAndCheckUsed(Command cmd) {
      return DecrementUsedCount(cmd) > 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsProtectedCommand(Command cmd) {
      return GetProtectedCommandField(cmd);

    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SetCommandProtected(Command cmd) {
      GetProtectedCommandField(cmd) = true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void MarkCommandUnused(Command cmd) {
      // A command goes back to the pool only when its count drops to zero, e.g. 2 to 1 keeps it
      // alive, and a protected command never goes back.
      if (DecrementUsedCountAndCheckUsed(cmd) || IsProtectedCommand(cmd))
        return;

      // Only arrays no longer than 512 bytes are returned; longer payloads were made with new and
      // are left to the garbage collector.
      if (cmd.Payload != null && cmd.Payload.Length <= _poolMaxArrayLength) {
        try {
          _byteArrayPool.Return(cmd.Payload, clearArray: false);
        } catch (Exception e) {
          // A failed return is logged and the command is still put back into the pool.
          _log.Fatal(e, $"\"_byteArrayPool.Return\" failed!");
        }
      }
      _commandPool.InsertOrDispose(cmd);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected override Command GetCommand() {
      Command cmd = NewCommand();
      // The count starts at 1 for the list that is unpacking this command.
      IncrementUsedCount(cmd);
      return cmd;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected override void UnpackCommand(Command c, global::MsgPack.Unpacker unpacker) {
      unpacker.Read();
      CommandCode cmd = (CommandCode)unpacker.LastReadData.AsInt32();

      // A zero length leaves the payload null instead of renting an empty array.
      if (!unpacker.ReadByteArrayLen(out uint payloadLen))
        throw new SerializationException("Unable to read byte array");

      byte[] payload = null;
      if (payloadLen > 0) {
        if (payloadLen <= CommandList._poolMaxArrayLength)
          payload = _byteArrayPool.Rent((int)payloadLen);
        else
          payload = new byte[payloadLen];
        if (!unpacker.ReadByteArray(payload, payloadLen))
          throw new SerializationException("Unable to read byte array");
      }

      c.Init(cmd, payload);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void init() {
      _isExecuting = false;
      ExecutionLimit = -1;
    }

    public void Add(Command c) {
      if (IsExecuting)
        throw new AccessViolationException("This list is currently being processed and may not be modified.");
      // Raising the count makes the command outlive a MarkUnused on any other list that holds it.
      IncrementUsedCount(c);
      base.Add(c);
    }

    public void AddRange(CommandList cl) {
      if (IsExecuting)
        throw new AccessViolationException("This list is currently being processed and may not be modified.");
      // Taking over the other list's limit also restarts this list's run count.
      ExecutionLimit = cl.ExecutionLimit;
      base.AddRange(cl);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetExecuting() {
      if (_isExecuting)
        throw new InvalidOperationException("List is already executing.");
      // The limit is checked before the flag is set, so a throw leaves the list not executing.
      CheckExecutionLimit();
      _isExecuting = true;
      return;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetNotExecuting() {
      _isExecuting = false;
      return;
    }

    public override string ToString() {
      // Whether long lists are shortened in the text depends on a command-line option.
      return base.ToString(Program.CmdLineOptions.DontTruncateListToString);
    }



    //Use this method to load any supported commandLists!
    public static CommandList Load(string filePath) {
      // A list from the pool is used for the first attempt.
      CommandList newList = CommandList.Create();
      try {
        Load(filePath, newList);
      } catch (SerializationException) {
        //Perform Compatibility search only when Serialization was unsuccessful.
        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
          newList = (CommandList)(new BinaryFormatter { Binder = new ListBinder() }.Deserialize(fs));
        }
        // Each command from the old format is converted and checked, then the list is written back
        // to filePath.
        foreach (Command cmd in newList)
          CommandValidator.ConvertAndValidate(cmd);
        newList.Store(filePath);
      }
      return newList;
    }

    /// <summary>
    /// A binary list file holds the list, its commands and their codes; any other type is refused.
    /// </summary>
    private sealed class ListBinder : SerializationBinder {
      private static readonly Type[] _listTypes = { typeof(CommandList), typeof(Command), typeof(CommandCode) };

      public override Type BindToType(string assemblyName, string typeName) {
        // Types are matched by full name only; the assembly name is ignored.
        return Array.Find(_listTypes, type => type.FullName == typeName) ?? throw new SerializationException($"Type {typeName} is no part of a command list file.");
      }
    }



  }
}
