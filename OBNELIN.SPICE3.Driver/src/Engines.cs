using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;

namespace OBNELIN.SPICE3.Driver;
public sealed class Engines : IDisposable
{
    private readonly object _pendingKicksLock = new object();

    internal long NoGCActiveEndInTicks = long.MinValue;
    internal readonly long NoGCActiveRuntimeInTicks = 2 * Stopwatch.Frequency;

    private UnmanagedEngineFileStream _EngineFd;
    private NativeFileStream _pcuFd;
    private int _pendingKicks;
    private bool _hardwareAccessDisabled = false;

    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    public const string DevPath = "/dev/spice3";
    internal const double Epsilon = 1e-6;
    internal const int NumberOfEngines = 7;
    internal const int NumberOfStreams = 9;
    internal const int MinimumRuntimeInFrames = 2000;
    internal const int LaterFillFrameWaitingTimeInFrames = 250;

    internal static readonly TimesDblArray MinDelayNs;
    internal static readonly TimesDblArray MinDelayUs;
    internal static readonly TimesDblArray ZeroTimes;

    static Engines()
    {
        MinDelayNs[Engine.Control] = 0;
        MinDelayNs[Engine.Fps] = 15;
        MinDelayNs[Engine.Gate] = 15;
        MinDelayNs[Engine.Lm] = 27;
        MinDelayNs[Engine.Peripheral] = 27;
        MinDelayNs[Engine.Power0] = 27;
        MinDelayNs[Engine.Power1] = 27;

        for (int i = 0; i < NumberOfEngines; i++)
        {
            // Converts nanosecond-style minimums into microseconds at the 64 ticks-per-µs rate, so
            // 15 becomes about 0.234 µs.
            MinDelayUs[(Engine)i] = MinDelayNs[(Engine)i] / 64.0;
        }

        ZeroTimes = default;
        // Only the Lm engine starts offset by one tick, which is 1/64 µs.
        ZeroTimes[Engine.Lm] += 1.0 / 64.0;
    }

    /// <summary>
    /// Disables access to hardware in order to allow debugging with overnumber of trigger pulses.
    /// </summary>
    /// <remarks>
    /// Writing to the engines is obviously still possible, but the data is not sent to the hardware, effectively the hardware is "disabled".
    /// </remarks>
    internal bool HardwareAccessDisabled
    {
        get
        {
            return _hardwareAccessDisabled;
        }

        set
        {
            if (_hardwareAccessDisabled != value)
            {
                _log.Info($"TID={Thread.CurrentThread.ManagedThreadId} HardwareAccessDisabled {_hardwareAccessDisabled} -> {value}");
                // force driver to free any previously opened file descriptors
                _EngineFd.Dispose();
                // When hardware access is disabled, engine writes go to /dev/null, but the pcu
                // status stream stays open on the real device.
                string filePath = value ? "/dev/null" : Utils.HardwarePath("/dev/spice3/engine0");
                _EngineFd = new UnmanagedEngineFileStream(filePath, NumberOfStreams);
                SysFile.HardwareAccessDisabled = value;
                _hardwareAccessDisabled = value;
            }
        }
    }

    public void Init()
    {
        _pcuFd = new NativeFileStream(Utils.HardwarePath("/dev/spice3/pcu0"), FileAccess.Read, 2048, false);

        // Init must run before any Write, Kick or Reset, because those use _EngineFd without a
        // null check.
        string enginePath = _hardwareAccessDisabled ? "/dev/null" : Utils.HardwarePath("/dev/spice3/engine0");
        _EngineFd = new UnmanagedEngineFileStream(enginePath, NumberOfStreams);
    }

    public void Dispose()
    {
        // Reset clears buffered commands and ends the no-GC region before the descriptors are
        // closed.
        Reset();
        _EngineFd.Dispose();
        _pcuFd.Dispose();
    }

    public void Reset()
    {
        _EngineFd.Clear();
        _pendingKicks = 0;
        EndNoGCRegion();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void EndNoGCRegion()
    {
        // long.MinValue is the marker for no active region, which makes repeated calls, for
        // example from both Reset and Dispose, do nothing.
        if (NoGCActiveEndInTicks == long.MinValue)
        {
            return;
        }

        // The marker is cleared before GC.EndNoGCRegion, so even if that call throws, the region
        // is not ended twice.
        NoGCActiveEndInTicks = long.MinValue;
        try
        {
            // Exits no GC region, not necessary to exit manually since GC starts automatically
            GC.EndNoGCRegion();
        }
        catch (Exception e)
        {
            _log.Error(e, "EndNoGCRegion failed with exception!");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void ReevaluateNoGCRegion()
    {
        // Automatically end the NoGC region as soon as 2 seconds have passed since last kick
        if (NoGCActiveEndInTicks < Stopwatch.GetTimestamp())
        {
            EndNoGCRegion();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void HandlePendingKick()
    {
        lock (_pendingKicksLock)
        {
            // A zero or negative count means there is nothing to retry. The count is taken under
            // the lock, but ForceKick runs afterwards, and it takes the lock again on its own.
            if (_pendingKicks <= 0)
            {
                return;
            }

            // consume one pending kick
            _pendingKicks--;
        }

        // Once at a time, retry kicking
        ForceKick();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsEbusyError(Exception ex)
    {
        // prevent deadlock on cyclic exception container
        int maximumIterations = 256;
        // Walks the inner-exception chain, stopping after 256 steps even if the chain loops.
        while (maximumIterations-- > 0)
        {
            if (ex == null)
            {
                return false;
            }

            // Native error code 16 is EBUSY on Linux, so only a busy device is treated as
            // retryable; any other IOException is fatal.
            if (ex.Data.Contains("nativeErrorCode") && (int)ex.Data["nativeErrorCode"] == 16)
            {
                return true;
            }

            ex = ex.InnerException;
        }

        return false;
    }

    internal void ForceKick()
    {
        lock (_pendingKicksLock)
        {
            try
            {
                EngineSysOperations.Instance.SetEngineMode(EngineMode.ForceKick);
            }
            catch (IOException e) // EBUSY
            {
                // queue to send later
                if (IsEbusyError(e))
                {
                    // The kick is counted rather than retried here; HandlePendingKick reissues
                    // counted kicks one at a time as ForceKick.
                    _pendingKicks++;
                }
                else
                {
                    _log.Fatal(e, "Engine Kick failed!");
                    throw;
                }
            }
        }
    }

    internal void Kick()
    {
        // Starts a new no-GC region only when none is active. A kick made while a region is
        // running does not change its end time.
        if (NoGCActiveEndInTicks == long.MinValue) // we are NOT already in a NoGC region
        {
            // Collects before entering the no-GC region, so the 15 MB budget starts from a compacted
            // heap. A collection inside an active region would end it.
            GC.Collect(1, GCCollectionMode.Forced, true, true);

            // Enter no GC region, enough to hold output codes for a far field
            // This region can only last 2s (measured on json parser that the last string parsing takes 1.6s), after the
            // engines are kicked from time to time, this region is extended for another 2s.
            if (GC.TryStartNoGCRegion(15L * 1024 * 1024, true))
            {
                // The region is marked to end 2 s from now. ReevaluateNoGCRegion ends it once that
                // moment has passed.
                NoGCActiveEndInTicks = Stopwatch.GetTimestamp() + NoGCActiveRuntimeInTicks;
            }
            else
            {
                _log.Warn("Starting NoGC region was not possible!");
            }
        }

        lock (_pendingKicksLock)
        {
            try
            {
                EngineSysOperations.Instance.SetEngineMode(EngineMode.Kick);
            }
            catch (IOException e) // EBUSY
            {
                // queue to send later
                if (IsEbusyError(e))
                {
                    _pendingKicks++;
                }
                else
                {
                    _log.Fatal(e, "Engine Kick failed!");
                    throw;
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal uint MakeCommand(ControlCommand command, uint argument)
    {
        // Keeps the low 27 bits of the argument; the command value supplies the upper bits, so an
        // argument of 0x0800_0001 becomes 1 and cannot overwrite the command field.
        return (uint)command | (argument & 0b111_1111_1111_1111_1111_1111_1111u);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal uint MakeCommand(PulseCommand command, uint argument)
    {
        return (uint)command | (argument & 0b111_1111_1111_1111_1111_1111_1111u);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal uint MakeCommand(TriggerCommand command, uint argument)
    {
        return (uint)command | (argument & 0b111_1111_1111_1111_1111_1111_1111u);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal uint MakeCommand(PeripheralCommand command, PeripheralAction action, uint argument)
    {
        return (uint)command | (uint)action | (argument & 0b111_1111_1111_1111_1111_1111_1111u);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal uint MakeCommand(PeripheralCommand command, uint argument)
    {
        return (uint)command | (argument & 0b111_1111_1111_1111_1111_1111_1111u);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal uint MakeCommand(PowerCommand command, bool enable, uint argument)
    {
        // For those commands a bit at bit position 24 needs to be set
        return (uint)command | ((enable ? 1u : 0u) << 24) | (argument & 0b111_1111_1111_1111_1111_1111_1111u);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal uint MakeCommand(PowerCommand command, uint argument)
    {
        return (uint)command | (argument & 0b111_1111_1111_1111_1111_1111_1111u);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, uint command)
    {
        _EngineFd.WriteBuffered((int)engine, command);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, ControlCommand command) => Write(engine, (uint)command);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PulseCommand command) => Write(engine, (uint)command);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, TriggerCommand command) => Write(engine, (uint)command);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PeripheralCommand command) => Write(engine, (uint)command);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PowerCommand command) => Write(engine, (uint)command);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, ControlCommand command, uint argument)
    {
        Write(engine, MakeCommand(command, argument));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PulseCommand command, uint argument)
    {
        Write(engine, MakeCommand(command, argument));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, TriggerCommand command, uint argument)
    {
        Write(engine, MakeCommand(command, argument));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PeripheralCommand command, uint argument)
    {
        Write(engine, MakeCommand(command, argument));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PeripheralCommand command, PeripheralAction action, uint argument)
    {
        Write(engine, MakeCommand(command, action, argument));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PowerCommand command, uint argument)
    {
        Write(engine, MakeCommand(command, argument));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Write(Engine engine, PowerCommand command, bool enable, uint argument)
    {
        Write(engine, MakeCommand(command, enable, argument));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal double WriteAndCheckTimeUs(Engine engine, double timeUs, ulong engineDelayTicks = 0)
    {
        // Compensate for ticks being truncated when converting to FPGA time (causing some time
        // discrepancy between python time and FPGA time).
        // This will result in more often resulting in an additional wait pulse commands with a delay of 1 ticks,
        // than accumulating timing discrepancies over repeated pulses.
        timeUs += Epsilon;

        double previousTime = Controller.Instance.GetTime(engine);
        double delayUs = timeUs - previousTime;

        // Each engine has its own smallest step; Lm, for example, needs at least 27/64 ≈ 0.42 µs
        // after its previous command.
        if (delayUs < MinDelayUs[engine])
        {
            throw new ArgumentException($"Cannot add a delay of {delayUs} to engine {engine} at t0={timeUs}: Minimum delay is {MinDelayUs[engine]}");
        }

        // The delay field has 38 bits, 32 of them whole ticks and 6 fractional, so the largest
        // delay is (2^38 - 1) / 64 µs, about 4.29e9 µs or roughly 71.6 minutes.
        const double maximumDelayUs = ((1UL << 38) - 1) / 64.0;  // 32 bits + 6 bits fractional part
        if (delayUs > maximumDelayUs)
        {
            throw new ArgumentException($"Cannot add a delay of {delayUs} ({delayUs / 60000000} Minutes) to engine {engine} at t0={timeUs}: Maximum delay is {maximumDelayUs} ({maximumDelayUs/60000000} Minutes)");
        }

        // Convert time to 64MHz clock ticks - rounding might introduce a small time offset which is corrected at the next wait command
        ulong timeTicks = (ulong)(timeUs * 64.0 + 0.5);
        // The engine delay is subtracted in unsigned arithmetic, so it must not exceed timeTicks
        // or the value wraps around to a huge count.
        WriteTimeTicks(engine, timeTicks - engineDelayTicks);
        // Returns the time actually programmed, measured before the engine delay is removed, so
        // callers can track the rounded time rather than the requested one.
        return timeTicks / 64.0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal double WriteTimeUs(Engine engine, double timeUs, ulong engineDelayTicks)
    {
        if (timeUs < 0.0)
        {
            throw new ArgumentException($"Time must not be negative but was {timeUs}µs.");
        }

        // Convert time to 64MHz clock ticks - rounding might introduce a small time offset which is corrected at the next wait command
        ulong timeTicks = (ulong)(timeUs * 64.0 + 0.5);
        WriteTimeTicks(engine, timeTicks - engineDelayTicks);
        return timeTicks / 64.0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void WriteTimeTicks(Engine engine, ulong timeTicks)
    {
        // A tick count is sent as two 25-bit halves, low first; bits above 50 are dropped, so 2^25
        // + 3 ticks goes out as LOW=3 and HIGH=1.
        Write(engine, PulseCommand.SET_TIME_LOW, (uint)(timeTicks & 0x01ffffff));
        Write(engine, PulseCommand.SET_TIME_HIGH, (uint)((timeTicks >> 25) & 0x01ffffff));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ulong ReadFpgaStatus()
    {
        // Reads the board status as one 64-bit value from the pcu device.
        return _pcuFd.ReadU64();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Flush()
    {
        _EngineFd.Flush();
    }
}
