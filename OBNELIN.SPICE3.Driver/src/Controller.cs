namespace OBNELIN.SPICE3.Driver;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;

using OBNELIN.SPICE3.Utils;

/// <summary>
/// Represents the interface to the SPiCE3 driver, enabling communication with a scanhead
/// over the SPiCE3 protocol.
/// </summary>
public sealed partial class Controller : IDisposable
{
  /// <summary>
  /// A single shared controller holds all timing state, and tryGetLaserSyncT0 reads it through this
  /// instance.
  /// </summary>
  public static Controller Instance { get; } = new();

  #region Data

  internal const               int           NumberOfFieldSizeBits         = 22;          //!< The number of FieldSize TT parameter bits used by the marking engines.
  internal const               int           NumberOfMaxMagnificationBits  = 22;          //!< The number of MAX_MAGNIFICATION TT parameter bits used by the Control Engine.

  internal const               int           NumberOfPositionBits          = 25;          //!< The number of bits required to represent a valid 2-Axes scan head position.
  internal const               int           NumberOfScannerBits           = 20;          //!< The number of bits required to represent a valid 2-Axes scan head position  (informational, unused).
  internal const               int           NumberOfFrequencyBits         = 25;          //!< The number of bits required to represent a valid frequency.
  internal const               int           NumberOfTimeBits              = 25;          //!< The number of duration bits supported by the marking engines.
  public const                 int           NumberOfFrameBits             = 25;          //!< The number of frame bits supported by the marking engines / COMM Engine.

  public const                 double        NegligiblePosChangeInBits     = 0.1;         //!< The min. position change of at least one axis for a new Control Engine Update to be triggered <b>[bit]</b>
  public const                 double        SystemFrequency               = 64.0;        //!< The system frequency <b>[MHz]</b>.
  public const                 double        SystemPeriod                  = 1.0 / SystemFrequency; //!< The system period <b>[us]</b>.
  public const                 int           StepPeriod                    = 10;          //!< interpolation cycle time in intervals of SystemPeriod.
  public const                 double        StepFrequency                 = 1.0 / StepPeriod; // in MHZ
  public const                 double        Epsilon                       = 1e-4;        //!< Timing tolerance in micro seconds. Used, for example to decide, weather the frame time has passed a given threshold or not.
  public const                 double        MaxTimeError                  = 0.03125;     //!< (Maximum) detail rendering time error <b>[us]</b>.

  public const                 int           FillBatchMicrovectors         = 1 << 10;     //!< The number of microvectors to compile in one round, before giving control back to the compiler
  public const                 double        LaserSyncSuppressionTimeUs    = 30.0;        //!< DASH ON phase in micro seconds where the laser sync signals will be ignored right after pen-down.

  public const                 double        PowerChangePropagationTime    = 0.28125;     //!< Guaranteed propagation delay of Power values from a port to DAC A registers

  private const                double        MinProgressUpdateTime         = 500000.0;
  private const                double        PseudoInfiniteBitsPerMicron   = 1e257;
  private const                int           UnknownState                  = 2;
  private const                double        convertToNativePositionLimit  = 1.677721549999994e+07;

  public long                FrameID;
  private       long          _nextFillFrame        = 2000;
  private       long          _startFrameID;
  private       int           _LastGate             = 2;
  private       int           _LastLm               = 2;
  private       double        _startTimeOffset;
  private       TimesDblArray _Times;                         //!< current end master microvector time

  public        PowerFormatInfo PowerFormatSelector = new();    // Needed for AddPower

  public        PowerRamp     PowerRamp0            = new(Engine.Power0); //!< Current Power0 ramp
  public        PowerRamp     PowerRamp1            = new(Engine.Power1); //!< Power1 ramp

  public        DashedLine    DashedLine            = new();    //!< DASH line controller
  public        SpotMagnification MagnificationModification = new();

  private       double        _LastProgressTime     = 0.0;
  private       int           _PendingProgressID;

  internal readonly Engines   Engines               = new();

  private       bool          _kickedEngineForCurrentList;

  private       Point3D       _MinPosition;
  public        Point3D       MinPosition => _MinPosition;

  private       Point3D       _MaxPosition;
  public        Point3D       MaxPosition => _MaxPosition;

  private       Point3D       _BitsPerMicron;
  public        Point3D       BitsPerMicron => _BitsPerMicron;

  private       Point3D       _MicronsPerBit;
  public        Point3D       MicronsPerBit => _MicronsPerBit;

  private       Point3D       _NegligiblePosChange;
  public        Point3D       NegligiblePosChange => _NegligiblePosChange;

  private       Point3DInt    _LastCoordN;
  private       Point2D       _wobbleAmplitude;
  private       Point2D       _wobbleFrequency;
  private       double        _wobbleVelocityMax;
  private       Point3D       _PrevTargetCoord;

  public static readonly      Point3D       DefaultFieldVolume    = new() { X = 65536.0, Y = 65536.0, Z = 10.0 };

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  /// <summary>
  /// returns the time tick of the master engine (accurate to engine processing bottleneck, not necessarily output to the next motion end) <b>[µs]</b>
  /// </summary>
  /// <param name="engine">The Engine for which to return the time.</param>
  /// <returns>The current time of the targeted Engines <b>[µs]</b>.</returns>
  public double GetTime(Engine engine) => _Times[engine];

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  /// <summary>
  /// gets the delay between two Engines engines in microseconds
  /// </summary>
  /// <param name="engine">The Engine for which the minimal required delay to the next is returned.</param>
  /// <returns>The minimal delay required for the respective engine to make a full transfer of a macrovector.</returns>
  public double GetMinDelay(Engine engine) => Engines.MinDelayUs[engine];

  /// <summary>
  /// gets the minimum time the engine can go to
  /// </summary>
  /// <param name="engine">The Engine for which to return the next possible Time <b>[µs]</b>.</param>
  /// <returns>The next possible time the requested Engine can guarantee to render, before the next macrovector needs to be loaded.</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public double GetNextPossibleTime(Engine engine) => _Times[engine] + GetMinDelay(engine);

  /// <summary>
  /// Absolute end time of current list defined as a union out of all engines
  /// </summary>
  /// <param name="engine">The Engines whos absolute end time is required.</param>
  /// <returns>The absolute end time of the given Engine in the current list</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public double GetAbsoluteTotalTime(Engine engine) => _Times[engine] + _startTimeOffset;

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public long GetFrameID() => FrameID;

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void SetFrameIDFromFPGA()
  {
    // The distance to the next fill frame is kept while the frame counter is replaced by the
    // hardware value.
    long d = _nextFillFrame - FrameID;
    FrameID            = EngineSysOperations.Instance.GetFrameID();
    _startFrameID      = FrameID;
    _nextFillFrame     = FrameID + d;
  }

  #endregion

  public void Init()
  {
    Engines.Init();
    SetFieldVolume(DefaultFieldVolume);
    SetFrameIDFromFPGA();

    // Both geometries are run once with zero speed and infinite inverse speed before Reset clears
    // the resulting state.
    AddParametrizedGeometry(0.0, 0.0, double.PositiveInfinity, new CubicBezier(),  new Point3D(), new Point3D());
    AddParametrizedGeometry(0.0, 0.0, double.PositiveInfinity, new GeneralEllipse(),  new Point3D(), new Point3D());

    Reset();
  }

  public void Reset()
  {
    _Times                  = Engines.ZeroTimes;
    _startTimeOffset        = 0.0;
    _startFrameID           = FrameID;
    Engines.Reset();
    _nextFillFrame          = FrameID + 2000;
    // Setting the last progress time one interval in the past lets the first progress ID go out
    // immediately.
    _LastProgressTime       = Engines.ZeroTimes[Engine.Control] - MinProgressUpdateTime;
    _PendingProgressID      = Int32.MinValue;
    _kickedEngineForCurrentList = false;

    // 2 is the unknown state, so the next gate or LM call writes unconditionally.
    _LastGate               = 2;     // Unknown => rewrite next time
    _LastLm                 = 2;     // Unknown => rewrite next time

    _LastCoordN             = new();
    _LastInverseSpeedN      = 0;

    _IsPeripheralFrameOpen  = false;

    _wobbleFrequency        = new();
    _wobbleAmplitude        = new();
    _PrevTargetCoord        = new();

    MagnificationModification.Reset();
    PowerRamp0.Reset();
    PowerRamp1.Reset();
    DashedLine.Deactivate(Double.NaN);
  }

  public void Dispose()
  {
    Engines.Dispose();
  }

  #region Conversion helpers system/coordinates/time

  public void SetFieldVolume(in Point3D fieldVolume)
  {
    _MaxPosition = 0.5 * fieldVolume;
    _MinPosition = -_MaxPosition;

    for (int i = 0; i < 3; ++i)
    {
      if (fieldVolume[i] > 0)
      {
        // 4194302 is 2^22 - 2, so half of the field maps to ±(2^21 - 1) bits. With the default
        // 65536 µm field this gives about 63.99997 bits per µm, and the edge at 32768 µm lands on
        // 2097151 bits.
        _BitsPerMicron[i] = 4194302.0 / fieldVolume[i];
        _MicronsPerBit[i] = 1.0 / _BitsPerMicron[i];
      }
      else
      {
        // If an axis has zero or negative extent, any non-zero coordinate on that axis exceeds the
        // conversion limit and throws, while a zero coordinate still converts to 0. MicronsPerBit
        // is 0, so converting back always yields 0 on that axis.
        _BitsPerMicron[i] = PseudoInfiniteBitsPerMicron;
        _MicronsPerBit[i] = 0;
      }
    }
    // This is a tenth of a bit expressed in µm per axis. For the default XY field it is about
    // 0.0015625 µm.
    _NegligiblePosChange = NegligiblePosChangeInBits * _MicronsPerBit;
  }

  public void SetMaxMagnification(double maxMagnification)
    => MagnificationModification.SetMaxMagnification(maxMagnification);

  /// <summary>
  /// Converts time values from microseconds <b>[µs]</b> to the systems internal unit system
  /// </summary>
  /// <param name="time">The time to convert to native time format.</param>
  /// <returns>The time in system clock cycles (1/SystemFrequency).</returns>
  /// <exception cref="OverflowException">If the specified value does not fit into 25 bits</exception>
  public int ConvertToNativeTime(double time)
  {
    // Times round to the nearest 1/64 µs cycle, so 1.0 µs becomes 64. Anything at or above 2^25
    // cycles (524288 µs) throws.
    int v = (int)(time * SystemFrequency + 0.5);
    if (v >= (1 << NumberOfTimeBits))
      throw new OverflowException($"Cannot convert time value of {time}: it exceeds the maximum number of available bits");
    return v;
  }

  /// <summary>
  /// Converts time values from native format to microseconds <b>[µs]</b>
  /// </summary>
  /// <param name="timeN">The time to convert from system clock cycles (1/SystemFrequency).</param>
  /// <returns>The time in microseconds <b>[µs]</b>.</returns>
  public double ConvertFromNativeTime(int timeN) => timeN * SystemPeriod;

  /// <summary>
  /// Converts world coordinates to native values being scanner bitfield values.
  /// </summary>
  /// <param name="world">The coordinate to convert to native bit representations.</param>
  /// <param name="bitsPerMicron">Fieldsize dependent</param>
  /// <param name="limit">Max experimentally safe position</param>
  /// <returns>The "native" bit value of the given world position.</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static Point3DInt ConvertToNativePosition(in Point3D world, in Point3D bitsPerMicron,
                                                   double limit = convertToNativePositionLimit)
  {
    double targetX = world.X * bitsPerMicron.X;
    double targetY = world.Y * bitsPerMicron.Y;
    double targetZ = world.Z * bitsPerMicron.Z;
    // The negated form also sends NaN coordinates to the error path, since any comparison with NaN
    // is false.
    if (!(Math.Abs(targetX) < limit && Math.Abs(targetY) < limit && Math.Abs(targetZ) < limit))
      convertToNativePositionError(in world, targetX, targetY, targetZ, limit);
    // Adding 2^30 + 0.5 makes the sum positive before the int cast, so the cast's truncation acts
    // as a floor and every value rounds half up, negatives included. For example, -2.5 becomes
    // 1073741822.0, giving -2, and -2.6 becomes 1073741821.9, giving -3. Subtracting 1 << 30 then
    // restores the sign.
    int x = (int)(targetX + 1073741824.5) - (1 << 30);
    int y = (int)(targetY + 1073741824.5) - (1 << 30);
    int z = (int)(targetZ + 1073741824.5) - (1 << 30);
    return new Point3DInt(x, y, z);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public Point3DInt ConvertToNativePosition(in Point3D world)
    => ConvertToNativePosition(in world, in _BitsPerMicron, convertToNativePositionLimit);

  [MethodImpl(MethodImplOptions.NoInlining)]
  [DoesNotReturn]
  private static void convertToNativePositionError(in Point3D world,
                                                   double targetX, double targetY, double targetZ,
                                                   double limit)
  {
    int axis = Math.Abs(targetX) > limit ? 0 : (Math.Abs(targetY) > limit ? 1 : 2);
    throw new OverflowException($"Illegal target position: {world}. " +
                                $"'{Point3D.ToAxisString(axis)}' coordinate (={new Point3D(targetX, targetY, targetZ)} [bit]) " +
                                $"exceeds the range of the hardware");
  }

  public Point3D ConvertFromNativePosition(Point3DInt positionN)
    => new Point3D(positionN.X * _MicronsPerBit.X, positionN.Y * _MicronsPerBit.Y, positionN.Z * _MicronsPerBit.Z);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public Point3DInt ComputeSpeedLimit(double maxSpeed)
  {
    // The limit is capped at half the field per axis so that the conversion cannot overflow.
    double d = maxSpeed * 10.0 * 20.0;
    Point3D unscaled = new(FastMath.Min(_MaxPosition.X, d),
                           FastMath.Min(_MaxPosition.Y, d),
                           FastMath.Min(_MaxPosition.Z, d));
    return ConvertToNativePosition(in unscaled);
  }

  public void UpdateSpeedLimit(double speed)
  {
    Point3DInt s = ComputeSpeedLimit(speed);
    Engines.Write(Engine.Control, ControlCommand.SPEED_LIMIT_X, (uint)s.X);
    Engines.Write(Engine.Control, ControlCommand.SPEED_LIMIT_Y, (uint)s.Y);
    Engines.Write(Engine.Control, ControlCommand.SPEED_LIMIT_Z, (uint)s.Z);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void ClearSpeedLimit()
  {
    Engines.Write(Engine.Control, ControlCommand.SPEED_LIMIT_X, 0);
    Engines.Write(Engine.Control, ControlCommand.SPEED_LIMIT_Y, 0);
    Engines.Write(Engine.Control, ControlCommand.SPEED_LIMIT_Z, 0);
  }

  #endregion

private void addPause(uint waitCommand, int timeout,
                       bool addSpeed = false, double stopSpeed = -1.0)
  {
    // All engines must be caught up and delayed actions flushed before the other engines get
    // WAIT_PAUSE, so nothing already scheduled is cut off by the wait.
    AdvanceControlEngineBeyond();
    for (int i = 1; i < Engines.NumberOfEngines; ++i)
      Engines.Write((Engine)i, PulseCommand.WAIT_PAUSE);
    if (addSpeed)
    {
      // The speed is scaled by 10 and capped at half the field per axis so that the native
      // conversion stays in range. A component that rounds to 0 is written as 1, so these
      // registers never receive 0.
      double d = stopSpeed * 10.0;
      Point3D speed = new(_MaxPosition.X < d ? _MaxPosition.X : d, _MaxPosition.Y < d ? _MaxPosition.Y : d, _MaxPosition.Z < d ? _MaxPosition.Z : d);
      Point3DInt speedN = ConvertToNativePosition(speed);
      Engines.Write(Engine.Control, ControlCommand.MOTF_JUMP_SPEED_X, (uint)(speedN.X == 0 ? 1 : speedN.X));
      Engines.Write(Engine.Control, ControlCommand.MOTF_JUMP_SPEED_Y, (uint)(speedN.Y == 0 ? 1 : speedN.Y));
      Engines.Write(Engine.Control, ControlCommand.MOTF_JUMP_SPEED_Z, (uint)(speedN.Z == 0 ? 1 : speedN.Z));
    }
    // The maximum timeout is 2^24 - 1 = 16777215. A negative timeout is encoded as 1 << 24, a
    // value one above the largest accepted positive timeout.
    if (timeout > (1 << 24) - 1)
      throw new ArgumentOutOfRangeException($"Maximum allowed timeout for wait commands must not exceed {(1 << 24) - 1}ms but was {timeout}ms.");
    Engines.Write(Engine.Control, ControlCommand.TIMEOUT, (uint)(timeout < 0 ? 1 << 24 : timeout));
    Engines.Write(Engine.Control, waitCommand);
    // A wait makes control time restart at zero. The elapsed time moves into _startTimeOffset, so
    // GetAbsoluteTotalTime stays continuous across waits.
    _startTimeOffset += _Times[Engine.Control];  // adjust time origin to current end time
    _startFrameID = FrameID;                     // adjust frame origin accordingly
    // This must come after the offset update above, which still reads the old control time.
    _Times  = Engines.ZeroTimes;  // Control engine time has been reset
  }

  /// <summary>
  /// Adds a wait command to the current list to wait until the FPGA receives a <b>CTRL_WAITMARK</b>
  /// signal (<b>0x20 -> 1</b>) with a maximum duration of <paramref name="timeout"/>.
  /// </summary>
  /// <param name="timeout">The maximum time to wait</param>
  public void AddWaitMark(int timeout)
    => addPause(Engines.MakeCommand(ControlCommand.WAIT_MARK, 0), timeout);

  /// <summary>
  /// Adds a wait command that waits for a condition on an input port.
  /// </summary>
  public void AddWaitInput(uint condition, IOPort port, bool isNegativeCondition, bool compareCondAsMask, uint mask,
                           int timeout)
  {
    bool compareMask = !compareCondAsMask;

    switch (port)
    {
    case IOPort.Port0:
      uint IOMask16Bit = (1u << 16) - 1u;
      condition        &= IOMask16Bit;
      // When the condition is compared as a mask, the caller's mask is ignored and the full width
      // of the port is used.
      mask             =  compareMask ? mask & IOMask16Bit : IOMask16Bit;
      break;
    case IOPort.Port1:
      uint IOMask16BitOut = (1u << 16) - 1u;
      condition           &= IOMask16BitOut;
      mask                =  compareMask ? mask & IOMask16BitOut : IOMask16BitOut;
      break;
    case IOPort.Port2:
      uint IOMask16_In2 = (1u << 16) - 1u;
      condition         &= IOMask16_In2;
      mask              =  compareMask ? mask & IOMask16_In2 : IOMask16_In2;
      break;
    case IOPort.Port3:
      uint IOMask24Bit = (1u << 24) - 1u;
      condition        &= IOMask24Bit;
      mask             =  compareMask ? mask & IOMask24Bit : IOMask24Bit;
      break;
    case IOPort.Port4:
      uint IOMask24Bit_Param = (1u << 24) - 1u;
      condition              &= IOMask24Bit_Param;
      mask                   =  compareMask ? mask & IOMask24Bit_Param : IOMask24Bit_Param;
      break;
    case IOPort.SF:
      uint SFMask2Bit = (1u << 2) - 1u;
      condition       &= SFMask2Bit;
      mask            =  compareMask ? mask & SFMask2Bit : SFMask2Bit;
      break;
    default:
      throw new ArgumentException($"IOPort {port} is not supported when waiting for input!");
    }

    // The port occupies bits 0..3, the negation flag bit 4, and the compare-as-mask flag bit 5.
    uint cmdval = ((isNegativeCondition ? (uint)1 : (uint)0) << 4) | ((uint)port & 15u)
                                                                   | ((compareCondAsMask ? (uint)1 : (uint)0) << 5);

    Engines.Write(Engine.Control, ControlCommand.CONDITION,      condition);
    Engines.Write(Engine.Control, ControlCommand.CONDITION_MASK, mask);
    addPause(Engines.MakeCommand(ControlCommand.WAIT_CONDITION, cmdval), timeout);
  }

  /// <summary>
  /// Adds a wait command for the protocol command in the current list to wait until the velocity has dropped to a given <b>speed</b>.
  /// After the velocity has dropped to the given <b>speed</b>, position tracking will be stopped, if <b>shouldTrack</b> is <c>false</c>.
  /// </summary>
  /// <param name="stopSpeed">the speed to enter <b>[mm per s]</b></param>
  /// <param name="shouldTrack">whether to stop position tracking (on or off, i.e. last value compensation active or not)</param>
  /// <param name="timeout">The timeout to allow the operation to last at maximum <b>[max 2^24-1]</b></param>
  public void AddWaitPart(double stopSpeed, bool shouldTrack, int timeout)
    => addPause(Engines.MakeCommand((ControlCommand)((uint)ControlCommand.WAIT_PART_DONTTRACK | (shouldTrack ? 1u : 0u)), 0), timeout, true, stopSpeed);

  /// <summary>
  /// Adds a wait command for the protocol command in the current list to wait until the macro-position has progressed
  /// by exactly <b>distance</b> in the xy-plane.<para/>
  /// The option <b>mode</b> offers the possibility to wait relative to the moment of execution of the command or relative to the
  /// moment of execution of the last of-command encountered.<para/>
  /// After the condition has been met, the velocity drops to <b>stopSpeed</b> and position tracking continues only if <b>shouldTrack</b> is set.
  /// </summary>
  /// <param name="distance">The distance to wait for in the xy-plane <b>[µm]</b>.</param>
  /// <param name="mode">The <see cref="MotfDistanceMode">mode</see> determining whether to check relative to
  /// current or to previous MOTF position.</param>
  /// <param name="stopSpeed">The speed to enter <b>[mm per s]</b></param>
  /// <param name="shouldTrack">Whether to assume position tracking at the end specified by stop-speed</param>
  /// <param name="timeout">The timeout to allow the operation to last at maximum <b>[max 2^24-1]</b></param>
  public void AddWaitMotf(double distance, MotfDistanceMode mode, double stopSpeed, bool shouldTrack, int timeout)
  {
    if (distance < 0.0)
      throw new ArgumentException($"Illegal MOTF distance {distance}: it must not be negative.");

    uint distanceN;
    // The distance is scaled with the X axis factor only. It rounds to the nearest bit and must
    // stay below 2^25 bits.
    distanceN = (uint)(_BitsPerMicron[0] * distance + 0.5);
    if (distanceN >= (1 << NumberOfPositionBits))
    {
      double maxNativeValue = _MicronsPerBit[0] * (1 << NumberOfPositionBits);
      throw new OverflowException($"Illegal MOTF distance {distance}: it exceeds the maximum permissible distance of {maxNativeValue}.");
    }

    Engines.Write(Engine.Control, Engines.MakeCommand(ControlCommand.MOTF_DISTANCE, distanceN));
    uint data = mode switch
    {
      MotfDistanceMode.Current  when shouldTrack  => Engines.MakeCommand(ControlCommand.WAIT_MOTF_REL_CURRENT_TRACK,     0),
      MotfDistanceMode.Current  when !shouldTrack => Engines.MakeCommand(ControlCommand.WAIT_MOTF_REL_CURRENT_DONTTRACK, 0),
      MotfDistanceMode.Previous when !shouldTrack => Engines.MakeCommand(ControlCommand.WAIT_MOTF_REL_PREVIOUS_DONTTRACK, 0),
      MotfDistanceMode.Previous  when shouldTrack => Engines.MakeCommand(ControlCommand.WAIT_MOTF_REL_PREVIOUS_TRACK, 0),
      _ => throw new ArgumentException($"Illegal combination of {nameof(MotfDistanceMode)}='{mode}' and {nameof(shouldTrack)}='{shouldTrack}'"),
    };
    addPause(data, timeout, true, stopSpeed);
  }

  /// <summary>
  /// Adds a command telling the FPGA CTRL engine to switch into mark on the fly mode.
  /// </summary>
  public void AddStartMotf()
    => Engines.Write(Engine.Control, ControlCommand.START_MOTF);

  /// <summary>
  /// Adds a command telling the FPGA CTRL engine to leave mark on the fly mode, continuing at the given target position.
  /// </summary>
  public void AddStopMotf(double tControl, Point3D target, double stopSpeed)
  {
    AdvanceControlEngine(tControl);
    ProcessDelayedActions();

    double stopSpeedBounded = stopSpeed * 10.0;
    Point3D fieldSizeBoundedStopSpeed = new(_MaxPosition.X < stopSpeedBounded ? _MaxPosition.X : stopSpeedBounded,
                                            _MaxPosition.Y < stopSpeedBounded ? _MaxPosition.Y : stopSpeedBounded,
                                            _MaxPosition.Z < stopSpeedBounded ? _MaxPosition.Z : stopSpeedBounded);
    Point3DInt speedN = ConvertToNativePosition(in fieldSizeBoundedStopSpeed);
    if (speedN.X == 0) speedN.X = 1;
    if (speedN.Y == 0) speedN.Y = 1;
    if (speedN.Z == 0) speedN.Z = 1;

    Engines.Write(Engine.Control, ControlCommand.MOTF_JUMP_SPEED_X, (uint)speedN.X);
    Engines.Write(Engine.Control, ControlCommand.MOTF_JUMP_SPEED_Y, (uint)speedN.Y);
    Engines.Write(Engine.Control, ControlCommand.MOTF_JUMP_SPEED_Z, (uint)speedN.Z);

    Engines.Write(Engine.Control, ControlCommand.STOP_MOTF);

    Point3DInt targetN = ConvertToNativePosition(in target);
    writePos(in targetN);
    // Stopping MOTF emits two frames, each one step long. A fill may run between them.
    Engines.Write(Engine.Control, ControlCommand.EOF, (uint)FrameID++);
    _Times[Engine.Control] += StepPeriod;
    _PrevTargetCoord = target;

    if (FrameID >= _nextFillFrame)
      FillAndRunMicroJob();

    Engines.Write(Engine.Control, ControlCommand.EOF, (uint)FrameID++);
    _Times[Engine.Control] += StepPeriod;
  }

  public void AddWaitStopMotf()
    => addPause(Engines.MakeCommand(ControlCommand.WAIT_MOTF_STOPPED, 0), 60000);

  /// <summary>
  /// Waiting for the facet is a command designed only for implementation with the spi-rotating mirror (abandoned)
  /// </summary>
  /// <param name="facetNumber"></param>
  /// <param name="timeout"></param>
  public void AddWaitFacet(int facetNumber, int timeout)
    => addPause(Engines.MakeCommand(ControlCommand.WAIT_FACET, (uint)facetNumber), timeout);

  public void AddEnableWobble(bool enable)
  {
    // This is a unit heading along +X in the 2^22 fixed-point format used for headings.
    Engines.Write(Engine.Control, ControlCommand.HEADING_X, (uint)FastMath.RoundToIntChecked(1.0 * (1 << 22), -(1 << 24), (1 << 24) - 1, "wobble heading X"));
    Engines.Write(Engine.Control, ControlCommand.HEADING_Y, (uint)FastMath.RoundToIntChecked(0.0, -(1 << 24), (1 << 24) - 1, "wobble heading Y"));
    Engines.Write(Engine.Control, enable ? ControlCommand.START_WOBBLE : ControlCommand.STOP_WOBBLE);
  }

  // Needed for the computation of the stopping radius in addLine and addParametrizedGeometry
  private void UpdateWobbleVelocityMax()
    => _wobbleVelocityMax = 2*Math.PI * FastMath.Max(_wobbleFrequency.X*_wobbleAmplitude.X, _wobbleFrequency.Y*_wobbleAmplitude.Y);

  public void AddWobbleAmplitude(Point2D amplitude)
  {
    Point3DInt amplitudeN = ConvertToNativePosition(new Point3D(amplitude));
    Engines.Write(Engine.Control, ControlCommand.WOBBLE_AMPLITUDE_A, (uint)amplitudeN.X);
    Engines.Write(Engine.Control, ControlCommand.WOBBLE_AMPLITUDE_B, (uint)amplitudeN.Y);
    _wobbleAmplitude = amplitude;
    UpdateWobbleVelocityMax();
  }

  /// <summary>
  /// Needs to be called before sending wobble on to work properly for hardware wobbles
  /// </summary>
  public void AddWobbleFrequency(Point2D frequency)
  {
    // The increment per 10 µs step is frequency · 2π · 2^22 · 10. For 0.001 MHz this is about
    // 263536. The ±2^24 check therefore limits the frequency to about 0.0637 MHz.
    Engines.Write(Engine.Control, ControlCommand.WOBBLE_INCREMENT_A, (uint)FastMath.RoundToIntChecked(frequency.X * (2.0*Math.PI * (1 << 22) * StepPeriod), -(1 << 24), (1 << 24) - 1, "wobble frequency X"));
    Engines.Write(Engine.Control, ControlCommand.WOBBLE_INCREMENT_B, (uint)FastMath.RoundToIntChecked(frequency.Y * (2.0*Math.PI * (1 << 22) * StepPeriod), -(1 << 24), (1 << 24) - 1, "wobble frequency Y"));
    _wobbleFrequency = frequency;
    UpdateWobbleVelocityMax();
  }

  public void AddWobblePhase(Point2D phase)
  {
    // The phase is normalized to ±π first, so the largest value, about 13176795, stays inside 24
    // bits.
    Engines.Write(Engine.Control, ControlCommand.WOBBLE_PHASE_A, (uint)FastMath.RoundToIntChecked(Radian.NormalizePlusMinusPi(phase.X) * (1 << 22), -(1 << 24), (1 << 24) - 1, "wobble phase X"));
    Engines.Write(Engine.Control, ControlCommand.WOBBLE_PHASE_B, (uint)FastMath.RoundToIntChecked(Radian.NormalizePlusMinusPi(phase.Y) * (1 << 22), -(1 << 24), (1 << 24) - 1, "wobble phase Y"));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void AddWobbleHeadingAlreadyNormalized(in Point3D heading)
  {
    Engines.Write(Engine.Control, ControlCommand.HEADING_X, (uint)FastMath.RoundToIntChecked(heading.X * (1 << 22), -(1 << 24), (1 << 24) - 1, "wobble heading X"));
    Engines.Write(Engine.Control, ControlCommand.HEADING_Y, (uint)FastMath.RoundToIntChecked(heading.Y * (1 << 22), -(1 << 24), (1 << 24) - 1, "wobble heading Y"));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void AddWobbleHeadingNotYetNormalized(in Point3D heading)
  {
    double inverseLength = FastMath.InvSqrt(heading.X*heading.X + heading.Y*heading.Y + heading.Z*heading.Z);
    AddWobbleHeadingAlreadyNormalized(heading * inverseLength);
  }

  /// <summary>
  /// Selects an associated correction table for a #head!
  /// </summary>
  /// <param name="head">The differently placed head inside the light engine. (Placed on %Axes 'X' & 'Y' or placed on %Axes 'Z' & 'Y')</param>
  /// <param name="correction">The FWD-/BWD-Cnn_X (Cnn_X is the nn-1th correction table transmitted to the FPGA firmware)</param>
  public void AddSelectCorrectionTable(int head, int correction)
  {
    // Head 0 puts (correction << 1) | 1 in the low bits, and head 1 puts the same value three bits
    // higher. For example, correction 2 gives 5 for head 0 and 40 for head 1.
    Engines.Write(Engine.Control, ControlCommand.FCORR_SELECT_TABLE, (uint)(head == 0 ? (correction << 1) | 1    // correctionSelect0
                                                                                      : ((correction << 1) | 1) << 3)); // correctionSelect1
  }

  #region Vectors

  /// <summary>
  /// Writes the changed position components to the control engine
  /// </summary>
  /// <param name="intPos">The new position to apply <b>[bits]</b>.</param>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void writePos(in Point3DInt intPos)
  {
    // Only axes that changed are sent. This relies on _LastCoordN matching what the hardware
    // holds, which is why Reset sets it back to zero.
    if (intPos.X != _LastCoordN.X)
    {
      Engines.Write(Engine.Control, ControlCommand.SET_POS_X, (uint)intPos.X);
      _LastCoordN.X = intPos.X;
    }

    if (intPos.Y != _LastCoordN.Y)
    {
      Engines.Write(Engine.Control, ControlCommand.SET_POS_Y, (uint)intPos.Y);
      _LastCoordN.Y = intPos.Y;
    }

    if (intPos.Z != _LastCoordN.Z)
    {
      Engines.Write(Engine.Control, ControlCommand.SET_POS_Z, (uint)intPos.Z);
      _LastCoordN.Z = intPos.Z;
    }
  }

  /// <summary>
  /// Fill as many microvectors into the control engine until time <b>tControl</b> is reached
  /// precondition: frame and time equivalent
  /// </summary>
  /// <param name="tControl">The target time to advance to <b>[µs]</b>.</param>
  /// <returns>time up to which it actually filled <b>[µs]</b>.</returns>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public double AdvanceControlEngine(double tControl)
  {
    // The negated comparison also rejects NaN and +∞.
    if (!(tControl < 1e14))
      throw new ArgumentException(nameof(tControl), $"Requested engine advance time out of range ({tControl}µs). Please check that the values of the parameters provided are valid and set correctly.");

    // dt0 counts the 10 µs frames already emitted since the current time origin. dtControl counts
    // the frames up to tControl, since StepFrequency is 0.1 per µs. For example, tControl = 105
    // gives 10.5 frames. With dt0 = 7, dt = 3: one position frame is written, then a DELAY of 2
    // frames, and the method returns (1 + 10) * 10 = 110, the next frame boundary after tControl.
    long dt0 = FrameID - _startFrameID;
    double dtControl = tControl * StepFrequency;
    long dt = (long)dtControl - dt0;
    long lastT = (long)dtControl;
    if (dt <= 0)
    {
      if (dt < 0)
      {
        // A target that lies behind the frames already emitted is tolerated only up to
        // MaxTimeError (0.03125 µs). The return value is then based on the frames already emitted,
        // not on tControl.
        if (dtControl - dt0 < -MaxTimeError)
          throw new ArgumentException(nameof(tControl), $"Negative delays are not possible. Desired {nameof(tControl)}={tControl} but time is already {_Times[Engine.Control]}. {nameof(FrameID)}: {FrameID}, StartFrameID: {_startFrameID}");
        lastT = dt0;
      }
    }
    else
    {
      // send last known coordinates to the ctrl engine
      Point3DInt prevPos = ConvertToNativePosition(_PrevTargetCoord);
      writePos(in prevPos);
      Engines.Write(Engine.Control, ControlCommand.EOF, (uint)FrameID++);

      if (FrameID >= _nextFillFrame)
        FillAndRunMicroJob();
      for (long r = dt - 1; r > 0; )
      {
        // The DELAY is split so that FrameID lands exactly on _nextFillFrame, and the fill runs at
        // that boundary and not after it.
        int i = (int)Math.Min(r, _nextFillFrame - FrameID);
        Engines.Write(Engine.Control, ControlCommand.DELAY, (uint)i);
        r -= i;
        FrameID += i;

        if (FrameID >= _nextFillFrame)
          FillAndRunMicroJob();
      }
    }
    // The control time is set to the requested time, not to the returned boundary, so later calls
    // measure from tControl.
    _Times[Engine.Control] = tControl;
    return (1 + lastT) * StepPeriod;
  }

  private void AdvanceControlEngineBeyond()
  {
    double maxTime = Double.NegativeInfinity;
    for (int i = 0; i < Engines.NumberOfEngines; ++i)
      maxTime = FastMath.Max(maxTime, GetTime((Engine)i));
    AdvanceControlEngine(maxTime);
    ProcessDelayedActions();
    // After every engine has caught up, the control engine is pushed a further
    // LaserSyncSuppressionTimeUs (30 µs) before the caller continues.
    AdvanceControlEngine(GetTime(Engine.Control)+LaserSyncSuppressionTimeUs);
  }

  private int _LastInverseSpeedN;

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void calcAndUpdateInverseSpeed(double speed)
  {
    // The result is the speed in bits per 10 µs step, using the X axis scale, plus the wobble peak
    // velocity.
    double speedBits = speed * _BitsPerMicron.X*10.0 + _wobbleVelocityMax; // x 10 because it's for time base of 10us
    // The inverse is capped at 3 before scaling by 2^22, so 3 · 2^22 = 12582912 still fits 24
    // bits. A zero total speed gives +∞, which is capped to 3.
    int invMarkSpeedN = FastMath.RoundToIntSaturating(FastMath.Min(3, 1.0/speedBits) * (1 << 22), -(1 << 24), (1 << 24) - 1);
    // The value is written only when it changes, and the cache is cleared by Reset.
    if (invMarkSpeedN != _LastInverseSpeedN)
    {
      Engines.Write(Engine.Control, ControlCommand.SET_INV_MARK_SPEED, (uint)invMarkSpeedN);
      _LastInverseSpeedN = invMarkSpeedN;
    }
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void microvectorization_PushFrame(ref double timeOfNextMicrovector, in Point3DInt intPos)
  {
    writePos(in intPos);

    if (MagnificationModification.Enabled)
      Engines.Write(Engine.Control, ControlCommand.SET_POS_M, (uint)MagnificationModification.NextMagnification());

    Engines.Write(Engine.Control, ControlCommand.EOF, (uint)FrameID++);

    // Control time is advanced before a possible fill, so the delayed actions in the fill see this
    // frame's time.
    _Times[Engine.Control] = timeOfNextMicrovector;
    if (FrameID >= _nextFillFrame)
      FillAndRunMicroJob();
    timeOfNextMicrovector += StepPeriod;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void microvectorization_FinishMacrovector(double t1, in Point3D target)
  {
    // save next end position
    _Times[Engine.Control] = t1;
    _PrevTargetCoord = target;
  }

  public void AddLine(double t0, in Point3D source, in Point3D target, in Point3D deltaPos, double lineLength,
                       double speed, double duration)
  {
    try
    {
      double t = AdvanceControlEngine(t0);

      double t1 = t0 + duration;

      // Frames are emitted only if at least MaxTimeError remains after the first frame boundary. A
      // shorter line only records its end time and target.
      if (t + MaxTimeError < t1)
      {
        calcAndUpdateInverseSpeed(speed);

        // A zero length gives 1/0 = +∞, which is capped to MaxValue, so a zero delta yields a zero
        // heading and not NaN.
        Point3D angle = deltaPos * FastMath.Min(1.0 / lineLength, double.MaxValue);
        AddWobbleHeadingAlreadyNormalized(in angle);

        Point3D speedDelta = angle * speed;

        do
        {
          // Each frame samples the line at its own frame time. The first sample comes after t0
          // because t is the boundary returned above.
          Point3D current = source + speedDelta * (t - t0);
          Point3DInt currentN = ConvertToNativePosition(in current);
          microvectorization_PushFrame(ref t, in currentN);
        }
        while (t < t1);
      }

      microvectorization_FinishMacrovector(t1, in target);
    }
    catch(Exception e)
    {
      throw new ApplicationException($"Unable to add line with speed {speed} at t={t0} " +
        $"from ({source}) to ({target}) with delta ({deltaPos}) and length {lineLength}.", e);
    }
  }

  public void AddParametrizedGeometry<T>(double t0, double speed, double inverseSpeed, in T geometry, in Point3D beginHeading, in Point3D end)
    where T : IParametrizedGeometry
  {
    try
    {
      double t = AdvanceControlEngine(t0);

      calcAndUpdateInverseSpeed(speed);

      AddWobbleHeadingNotYetNormalized(in beginHeading);

      double estimatedLineLength = geometry.EstimateArcLengthRoughly();

      double speedSquared = speed * speed;

      double invRadiusRatio = speedSquared / 1024.0;
      double timeToParamRatio = speed / estimatedLineLength;

      double t_prev = 0;
      double t_next = (t - t0) * timeToParamRatio;
      // This is the squared distance covered from t0 to the first frame boundary.
      double prevLengthAbs      = (t - t0) * (t - t0) * speedSquared;

      Point3D prev = geometry.StartPos;
      Point3D next;
      while (geometry.AdvanceParameter(t_prev, in prev, out next, prevLengthAbs, t_next, invRadiusRatio) is var t_cur && t_cur < 1.0)
      {
        prev = next;

        Point3DInt nextN = ConvertToNativePosition(in prev);
        microvectorization_PushFrame(ref t, in nextN);

        // t_next holds t_cur + (t_cur - t_prev), except for the first step, where there is no previous step,
        // so 10 * timeToParamRatio is used as step size
        if (t_prev == 0.0)
        {
          // After the first step the spacing is one full frame: (10 µs · speed)² = 100 · speed².
          prevLengthAbs = 100.0 * speedSquared;
          t_next = t_cur + 10.0 * timeToParamRatio;
        }
        else
          t_next = t_cur + t_cur - t_prev;

        t_prev = t_cur;
      }

      Point3D remainder = end - prev;
      double lenr = FastMath.Sqrt(remainder.MagnitudeSquared);
      // At this point t is already one step past the last frame pushed. The end time is moved back
      // by the part of that step the remaining distance does not need. For example, a remainder
      // taking 4 µs gives t1 = t - 6.
      double t1 = t + (FastMath.Min(lenr*inverseSpeed, StepPeriod) - StepPeriod);

      microvectorization_FinishMacrovector(t1, in end);
    }
    catch(Exception e)
    {
      throw new ApplicationException($"Unable to add parametrized geometry with speed {speed} at t={t0}: {geometry}.", e);
    }
  }

  public void AddMicrovectorArray(double t0, ArrayValue value, bool is3D)
  {
    double t = AdvanceControlEngine(t0);

    // For 2D arrays the Z coordinate keeps the last value sent.
    Point3DInt currentN = _LastCoordN;
    int count = value.Count;

    if (is3D)
    {
      for (int i = 0; i < count; ++i)
      {
        currentN = value.AsPoint3DInt(i);
        microvectorization_PushFrame(ref t, in currentN);
      }
    }
    else
    {
      for (int i = 0; i < count; ++i)
      {
        currentN.XY = value.AsPoint2DInt(i);
        microvectorization_PushFrame(ref t, in currentN);
      }
    }

    // The end time is the last frame pushed, one step before t. An empty array gives t1 one step
    // before the boundary.
    double t1 = t - StepPeriod;
    microvectorization_FinishMacrovector(t1, ConvertFromNativePosition(currentN));
  }

  public Point3D AddPositionArray<T>(double t0, T iteratePositions) where T : IEnumerator<Point3D>
  {
    var t = AdvanceControlEngine(t0);

    // ramp is the fraction of a frame between t0 and the first boundary. For example, t0 = 103
    // gives t = 110 and ramp = 0.7, so the first frame blends 30 % of the previous position with
    // 70 % of the current one.
    double ramp = (t-t0)*StepFrequency;
    double rampComplement = 1.0-ramp;

    Point3D prev = _PrevTargetCoord;
    int count = 0;

    while (iteratePositions.MoveNext())
    {
      Point3D cur = iteratePositions.Current;
      Point3D target = rampComplement*prev + ramp*cur;

      Point3DInt targetN = ConvertToNativePosition(in target);
      microvectorization_PushFrame(ref t, in targetN);

      prev = cur;
      count++;
    }

    // The end time is counted from t0, not from the first boundary t.
    microvectorization_FinishMacrovector(t0 + count * StepPeriod, in prev);
    return prev;
  }

  public void ApplyMagnification(double t0, double target, double speed, bool async)
  {
    MagnificationModification.Apply(target, speed);
    // Asynchronous operation means ApplyMagnification is within a macro (currently used when thermal lens is enabled).
    if (async)
      return;

    AdvanceControlEngine(t0);

    if (!MagnificationModification.Enabled)
      return;
    Point3DInt prevN = ConvertToNativePosition(_PrevTargetCoord);
    writePos(in prevN);

    // One magnification frame is pushed per step until the modification reports it has finished.
    // Control time is then advanced by the number of frames pushed.
    for (int steps = 0; ; ++steps)
    {
      Engines.Write(Engine.Control, ControlCommand.SET_POS_M, (uint)MagnificationModification.NextMagnification());
      Engines.Write(Engine.Control, ControlCommand.EOF, (uint)FrameID++);

      if (FrameID >= _nextFillFrame)
        FillAndRunMicroJob();

      if (!MagnificationModification.Enabled)
      {
        if (FrameID >= _nextFillFrame)
          FillAndRunMicroJob();

        _Times[Engine.Control] += StepPeriod * (steps+1);

        break;
      }
    }
  }
  #endregion

  #region Progress

  public void AddProgress(int progressID)
  {
    _PendingProgressID = progressID;
    addPendingProgress();
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void addPendingProgress()
  {
    // Int32.MinValue marks that no progress ID is pending.
    if (_PendingProgressID == Int32.MinValue)
      return;
    // Progress IDs are sent at most once per 500000 µs of control time. The latest pending ID
    // replaces earlier ones that were not sent.
    if (_Times[Engine.Control] - _LastProgressTime < MinProgressUpdateTime)
      return;
    Engines.Write(Engine.Control, ControlCommand.SET_PROGRESS_ID, (uint)_PendingProgressID);
    _LastProgressTime  = _Times[Engine.Control];
    _PendingProgressID = Int32.MinValue;
  }
  #endregion

  #region Outputs
  #region FPS
  private void enablePulse(Engine engine, double t0, bool on)
  {
    _Times[engine] = Engines.WriteAndCheckTimeUs(engine, t0);
    Engines.Write(engine, on ? PulseCommand.ON : PulseCommand.OFF);
    Engines.Write(engine, PulseCommand.EOF);
  }

  public void EnableFps(double t0, bool on) => enablePulse(Engine.Fps, t0, on);
  public void AddFpsPulsed(double t0, double width)
  {
    enablePulse(Engine.Fps, t0, true);
    enablePulse(Engine.Fps, t0 + width, false);
  }

  #endregion

  #region GATE
  public void EnableGate(double t0, bool on)
  {
    int onInt = on ? 1 : 0;
    // A value of 2 means the state is unknown, so the first call after Reset always writes.
    if (_LastGate == onInt) return;         // no change, return
    enablePulse(Engine.Gate, t0, on);
    _LastGate = onInt;
  }

  public void AddGatePulsed(double t0, double width)
  {
    EnableGate(t0, true);
    EnableGate(t0+width, false);
  }
  #endregion

  #region Gt
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private bool tryGetLaserSyncT0(out double syncT0, double tLm0, double lmFrequency, double laserSyncLeadinTime)
  {
    syncT0 = Double.NaN;
    // A NaN or infinite lead-in disables laser sync.
    if (!Double.IsFinite(laserSyncLeadinTime))
      return false;

    // This is the number of LM periods between the earliest time the LM engine can accept and t0.
    // The lead-in gets StepPeriod (10) extra ticks but is capped by that count. For example, 0.1
    // MHz with a 50 µs lead-in gives 15 ticks, so sync starts 150 µs before t0.
    int syncTickCurrentToT0  = (int)((tLm0 - Instance.GetNextPossibleTime(Engine.Lm)) * lmFrequency);
    int syncTicks            = (int)(laserSyncLeadinTime * lmFrequency) + StepPeriod;
    syncTicks                = Math.Min(syncTicks, syncTickCurrentToT0);
    if (syncTicks <= 0)
      return false;

    syncT0 = tLm0 - syncTicks / lmFrequency;
    return true;
  }

  public void EnableLm(double t0, double frequency, double width, bool on, double laserSyncLeadinTime)
  {
    if (on)
    {
      // The width is in system cycles and is written minus one, with 0 kept as 0.
      uint widthN              = (uint)(width            * SystemFrequency);
      // The phase increment per cycle is frequency / 64 · 2^25. It is split into an integer part
      // and a fraction over Q = 2^24. For example, 0.5 MHz gives I = 262144 and P = 0.
      double periodN           = frequency * SystemPeriod * (1 << NumberOfFrequencyBits);
      uint period_IntN         = (uint)   periodN;
      uint qDefault            = 1u << 24;
      uint period_FrashN       = (uint) ((periodN - period_IntN)*qDefault);
      Engines.Write(Engine.Lm, TriggerCommand.SET_WIDTH,  widthN == 0 ? 0 : widthN - 1);
      Engines.Write(Engine.Lm, TriggerCommand.SET_FREQ_I, period_IntN);
      Engines.Write(Engine.Lm, TriggerCommand.SET_FREQ_P, period_FrashN);
      Engines.Write(Engine.Lm, TriggerCommand.SET_FREQ_Q, qDefault);

      if (tryGetLaserSyncT0(out double syncT0, t0, frequency, laserSyncLeadinTime))
      {
        _Times[Engine.Lm] = Engines.WriteAndCheckTimeUs(Engine.Lm, syncT0, 3);
        Engines.Write(Engine.Lm, TriggerCommand.INTERNAL_ON);
        Engines.Write(Engine.Lm, TriggerCommand.EOF);
      }

      _Times[Engine.Lm] = Engines.WriteAndCheckTimeUs(Engine.Lm, t0, 3);
      Engines.Write(Engine.Lm, TriggerCommand.ON);
      _LastLm = 1;
    }
    else
    {
      // An off request when already off is skipped. An on request is always written because it
      // also reloads width and frequency.
      if (_LastLm == 0) return;             // No change, return.
      _Times[Engine.Lm] = Engines.WriteAndCheckTimeUs(Engine.Lm, t0, 3);
      Engines.Write(Engine.Lm, TriggerCommand.OFF);
      _LastLm = 0;
    }
    Engines.Write(Engine.Lm, TriggerCommand.EOF);
  }

  public void AddLmPulsed(double t0, double t1, int pulses, double width, double laserSyncLeadinTime)
  {
    if (pulses < 1)
      throw new ArgumentException(string.Format($"Cannot add LM pulses @ t0={t0}: Illegal number of pulses {pulses} (must be greater than 0)"));
    if (t1 <= t0)
      throw new ArgumentException(string.Format($"Cannot add LM pulses between t0={t0} and t1={t1}: Delta is either negative or too short"));
    // There are pulses - 1 intervals between t0 and t1, so 5 pulses over 40 µs gives 0.1 MHz. A
    // single pulse gives frequency 0. Off is placed at t1 + width so the last pulse completes.
    var frequency = (pulses - 1) / (t1 - t0);
    EnableLm(t0, frequency, width, true, laserSyncLeadinTime);
    EnableLm(t1+width, frequency, width, false, Double.NaN);
  }

  public void AddLmPulsed(double t0, double t1, double frequency, double width, double laserSyncLeadinTime)
  {
    EnableLm(t0, frequency, width, true, laserSyncLeadinTime);
    EnableLm(t1, frequency, width, false, Double.NaN);
  }

  #endregion

  internal void AddRampPower(double t0, double dt, long pulses, Engine engine)
  {
    _Times[engine] = Engines.WriteAndCheckTimeUs(engine, t0, 2);
    Engines.Write(engine, PowerCommand.ON);

    // We have only a single pulse: That means we don't need to ramp to the *next* power level, but directly jump there!
    if (pulses == 1)
    {
      // A single pulse uses I = 1, P = 0, Q = 1 and switches off after the engine's minimum delay.
      Engines.Write(engine, PowerCommand.SET_FREQ_I, 1);
      Engines.Write(engine, PowerCommand.SET_FREQ_P, 0);
      Engines.Write(engine, PowerCommand.SET_FREQ_Q, 1);
      Engines.Write(engine, PowerCommand.EOF);

      _Times[engine] = Engines.WriteTimeUs(engine, _Times[engine] + Engines.MinDelayUs[engine], 2);
      Engines.Write(engine, PowerCommand.OFF);
      Engines.Write(engine, PowerCommand.EOF);
      return;
    }

    // The duration is rounded to system cycles.
    long dtN = (long)(dt*SystemFrequency + 0.5);

    if (dtN <= Engines.MinDelayNs[engine])
      throw new ArgumentException($"Cannot add power ramp with a duration of dt={dt}: " +
                                  $"time difference is either negative or too short. " +
                                  $"Minimum dt={Engines.MinDelayUs[engine]}");

    // The rate is (pulses - 1) / dtN · 2^25, with its fraction over Q = min(2^24, dtN). For
    // example, 11 pulses over 10 µs gives dtN = 640, I = 524288, P = 0 and Q = 640.
    double frequency = (pulses - 1.0) / (dtN) * (1 << NumberOfFrequencyBits);
    uint frequency_Int = (uint)frequency;
    uint q = (uint)FastMath.Min((float)(1 << 24), (float)dtN);
    uint frequency_Frash = (uint)((frequency - frequency_Int) * q);

    Engines.Write(engine, PowerCommand.SET_FREQ_I, frequency_Int);
    Engines.Write(engine, PowerCommand.SET_FREQ_P, frequency_Frash);
    Engines.Write(engine, PowerCommand.SET_FREQ_Q, q);
    Engines.Write(engine, PowerCommand.EOF);

    // Off lands dtN + 1 cycles after the start.
    _Times[engine] = Engines.WriteTimeUs(engine, _Times[engine] + ((dtN+1) * SystemPeriod), 2);
    Engines.Write(engine, PowerCommand.OFF);
    Engines.Write(engine, PowerCommand.EOF);
  }

  /** Switches the Power engine into a new value */
  public void AddPower(double t0, ushort power, Engine engine)
  {
    int pulsePerFrame = PowerFormatSelector.getPowerPulsesPerFrame(engine);
    int bitsPerPowerValue = PowerFormatSelector.getBitsPerPowerValue(engine);
    ushort powerMask = PowerFormatSelector.getPowerMask(engine);
    int powerPulse = 0;
    // The value is masked to the engine's format and placed in the upper 16 bits. With more than
    // one pulse per frame it is shifted down by 32 - bitsPerPowerValue. For 16-bit values this
    // puts it in bits 0..15. With one pulse per frame it stays in the upper half.
    uint packedPower = (uint)power & powerMask;
    packedPower <<= 16;
    if (++powerPulse >= pulsePerFrame)
      powerPulse = 0;
    if (powerPulse > 0)
      packedPower >>= 32 - powerPulse*bitsPerPowerValue;
    addPackedPower(t0, packedPower, engine, false);
  }

  /// <summary>
  /// Writes packed power values to the engine's power stream and plays them at <paramref name="t0"/>
  /// as AddRampPower does for a ramp of one pulse; <paramref name="isRamp"/> is false for a value set
  /// on its own, as AddPower does.
  /// </summary>
  private void addPackedPower(double t0, uint packedPower, Engine engine, bool isRamp)
  {
    WritePowerStream(packedPower, engine);
    AddRampPower(t0, 0.0, 1, engine);
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal void WritePowerStream(uint packedPower, Engine engine)
    => Engines.Write(engine + 2, packedPower);

  public void AddPowerScale(double t0, double powerScale, Engine engine)
  {
    if (powerScale < 0.0 || powerScale >= 4.0)
    {
      string errorMessage = string.Format($"Error setting power scale: Illegal value {powerScale}. The value must lie between 0 (inclusive) and 4.0 (exclusive)");
      throw new ArgumentOutOfRangeException("scale", powerScale, errorMessage);
    }
    _Times[engine] = Engines.WriteAndCheckTimeUs(engine, t0, 2);
    // The scale is written in 2^22 fixed point, so 1.0 becomes 4194304. A scale of 4.0 would need
    // 2^24, which is why it is excluded.
    Engines.Write(engine, PowerCommand.SET_SCALE, (uint)FastMath.RoundToIntChecked(powerScale * (1 << NumberOfFieldSizeBits), -(1 << 24), (1 << 24) - 1, "power scale"));
    Engines.Write(engine, PowerCommand.EOF);
  }

  private void addCorrectionOnOff(double t0, PowerCommandControlBits output, bool enable, Engine engine)
  {
    _Times[engine] = Engines.WriteAndCheckTimeUs(engine, t0, 2);
    Engines.Write(engine, PowerCommand.CONTROL, enable, (uint)output);
    Engines.Write(engine, PowerCommand.EOF);
  }

  public void AddEnablePowerCorrection(double t0, bool enable, Engine engine)
    => addCorrectionOnOff(t0, PowerCommandControlBits.PowerCorrection, enable, engine);
  public void AddEnableVelocityCorrection(double t0, bool enable, Engine engine)
    => addCorrectionOnOff(t0, PowerCommandControlBits.VelocityCorrection, enable, engine);
  public void AddEnablePowerCalibration(double t0, bool enable, Engine engine)
    => addCorrectionOnOff(t0, PowerCommandControlBits.PowerCalibration, enable, engine);

  /// <summary>
  /// The Y axis is for the actual writing, whereas the X axis may or may not be aligned to the movement
  /// </summary>
  /// <exception cref="ArgumentOutOfRangeException"></exception>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public void AddHeadBias(int head, int axis, double bias)
  {
    const int biasBits = 20;
    const int resolution = 1 << biasBits; // = +/- 0.5
    const int halfResolution = resolution >> 1;
    // The bias is written in 2^20 fixed point and must lie in [-2^19, 2^19), so exactly +0.5 is
    // rejected.
    int biasN = (int)Math.Round(bias * resolution);
    if (Math.Abs(bias) > 0.5 || biasN < -halfResolution || biasN >= halfResolution)
    {
      string errorMessage = string.Format($"Cannot set the head bias for head '{head}' axis '{Point3D.ToAxisString(axis)}': " +
                                          $"the bias {bias} exceeds the maximum permissible range of +/- 0.5");
      throw new ArgumentOutOfRangeException("bias", errorMessage);
    }

    // The head goes in bit 23 and the axis in bits 21..22. The bias is kept as a 20-bit two's
    // complement value, so -0.25 becomes 0xC0000.
    uint data = (uint)((head & 1) << 23 | (axis & 3) << 21 | (biasN & resolution -1));
    Engines.Write(Engine.Control, ControlCommand.SET_HEAD_BIAS, data);
  }

  #region peripheral commands
  private bool _IsPeripheralFrameOpen;

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void closePeripheralFrame()
  {
    if (_IsPeripheralFrameOpen)
    {
      Engines.Write(Engine.Peripheral, PeripheralCommand.EOF);
      _IsPeripheralFrameOpen = false;
    }
  }

  private void advancePeripheral(double t0)
  {
    double dt = t0 - _Times[Engine.Peripheral];
    // While a frame is open, commands within the minimum delay of it join that frame. Otherwise
    // the frame is closed and a new one opens at t0. With no open frame, a gap shorter than the
    // minimum delay throws.
    if (_IsPeripheralFrameOpen)
    {
      if (dt <= Engines.MinDelayUs[Engine.Peripheral])
        return;
    }
    else if (dt < Engines.MinDelayUs[Engine.Peripheral])
      throw new ArgumentException($"Cannot advance peripheral to t0={t0}: resulting delay of {dt} is too short");

    closePeripheralFrame();
    _Times[Engine.Peripheral] = Engines.WriteTimeUs(Engine.Peripheral, t0, 0);
    _IsPeripheralFrameOpen = true;
  }

  /// <summary>
  /// Sets the to-be-sent spi values for the scan heads
  /// </summary>
  /// <param name="t0">Start date in microseconds.</param>
  /// <param name="head">0 or 1 for x/y- and z/y-Head, respectively</param>
  /// <param name="axis">Scanhead axis: 0-->X, 1-->Y, 2-->Z</param>
  /// <param name="value">Value to send for scanhead command tx register</param>
  public void AddPeripheralHeadCommand(double t0, int head, Axis axis, uint value)
  {
    advancePeripheral(t0);

    PeripheralCommand command;
    switch (head)
    {
      case 0:
        switch (axis)
        {
          case Axis.X: command = PeripheralCommand.HEADCOM0_TX_X; break;
          case Axis.Y: command = PeripheralCommand.HEADCOM0_TX_Y; break;
          case Axis.Z: command = PeripheralCommand.HEADCOM0_TX_Z; break;
          default: throw new NotSupportedException($"No such axis!");
        }
        break;
      case 1:
        switch (axis)
        {
          case Axis.X: command = PeripheralCommand.HEADCOM1_TX_X; break;
          case Axis.Y: command = PeripheralCommand.HEADCOM1_TX_Y; break;
          case Axis.Z: command = PeripheralCommand.HEADCOM1_TX_Z; break;
          default: throw new NotSupportedException($"No such axis!");
        }
        break;
      default:
        throw new NotSupportedException($"Head{head} not supported!");
    }

    // Only the low 24 bits are sent.
    Engines.Write(Engine.Peripheral, command, value & ((1 << 24) - 1));
  }

  private PeripheralAction toPeripheralAction(PinAction action)
    => action switch
    {
      PinAction.None => PeripheralAction.None,
      PinAction.Set => PeripheralAction.Set,
      PinAction.Toggle => PeripheralAction.Toggle,
      PinAction.Write => PeripheralAction.Write,
      _ => throw new InvalidOperationException($"Unknown PinAction: '{action}'"),
    };

  public void AddPeripheralPortValue(double t0, IOPort port, PinAction action, uint value)
  {
    advancePeripheral(t0);

    PeripheralCommand command;
    switch (port)
    {
      case IOPort.Port0:
        command = PeripheralCommand.PORT_A;
        // Port widths here: ports 0, 1 and MyOut are 16 bits, and ports 3 and 4 are 24 bits.
        value &= (1 << 16) - 1;
        break;
      case IOPort.Port1:
        command = PeripheralCommand.PORT_B;
        value &= (1 << 16) - 1;
        break;
      case IOPort.Port3:
        command = PeripheralCommand.PORT_D;
        value &= (1 << 24) - 1;
        break;
      case IOPort.Port4:
        command = PeripheralCommand.PORT_E;
        value &= (1 << 24) - 1;
        break;
      case IOPort.MyOut:
        command = PeripheralCommand.PORT_LOUT;
        value &= (1 << 16) - 1;
        break;
      default:
        throw new NotSupportedException($"{port} is not supported!");
    }
    Engines.Write(Engine.Peripheral, command, toPeripheralAction(action), value);
  }

  private void addSpecialFunction(double t0, SfOut output, bool enable)
  {
    advancePeripheral(t0);

    PeripheralCommand command       = PeripheralCommand.PORT_SF;
    // Disabling uses PinAction.None, not a write of 0.
    PinAction         actionOrig    = enable ? PinAction.Set : PinAction.None;
    // Only the low 16 bits of the function flag are sent.
    uint              valueOrig     = (uint)output & (((uint)1 << 16) - 1);
    Engines.
      Write(Engine.Peripheral, command, toPeripheralAction(actionOrig), valueOrig);
  }

  public void AddEnablePilot(double t0, bool enable) => addSpecialFunction(t0, SfOut.Pilot, enable);
  public void AddArmLaser(double t0, bool enable) => addSpecialFunction(t0, SfOut.Arm, enable);

  public void AddPeripheralDacValue(double t0, PowerTarget dac, uint value)
  {
    advancePeripheral(t0);

    PeripheralCommand command;
    switch (dac)
    {
      case PowerTarget.Dac_A0:
        command = PeripheralCommand.SET_DAC0;
        value &= (1 << 16) - 1;
        break;
      case PowerTarget.Dac_A1:
        command = PeripheralCommand.SET_DAC1;
        value &= (1 << 16) - 1;
        break;
      default:
        throw new NotSupportedException($"{dac} is not a DAC!");
    }
    Engines.Write(Engine.Peripheral, command, value);
  }

  public void AddPeripheralTraceSetting(double t0, PinAction action, uint[] config)
  {
    advancePeripheral(t0);

    PeripheralAction      genericAction = toPeripheralAction(action);
    PeripheralCommand     command       = PeripheralCommand.TRACE_CFG0_L;
    const uint            commandDelta  = 1 << 16;

    for (int i = 0; i < config.Length; i++)
    {
      // Each config entry takes two registers, low half then high half, spaced 1 << 16 apart in
      // command space. The register limit is checked once per entry.
      if ((uint)command > (uint)PeripheralCommand.TRACE_CFG_MAX)
        throw new NotSupportedException($"No such Trace CFG{i} register!");
      Engines.Write(Engine.Peripheral, command, genericAction, config[i] & ((1<<16)-1));
      command += commandDelta;
      Engines.Write(Engine.Peripheral, command, genericAction, (config[i]>>16) & ((1<<16)-1));
      command += commandDelta;
    }
  }

  public void AddPeripheralTraceLabel(double t0, uint label)
  {
    advancePeripheral(t0);
    Engines.
      Write(Engine.Peripheral, PeripheralCommand.SET_TRACE_LABEL, label & (uint)((1<<16)-1));
  }

  public void AddPeripheralSPIWrite(double t0, int module, uint value)
  {
    advancePeripheral(t0);
    switch (module)
    {
    default: throw new ArgumentException($"Illegal SPI module!");
    case 0:
      // The high half is written before the low half.
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI0_WRITE_HIGH, (value>>16) & (uint)((1<<16)-1));
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI0_WRITE_LOW, value & (uint)((1<<16)-1));
      break;

    case 1:
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI1_WRITE_HIGH, (value>>16) & (uint)((1<<16)-1));
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI1_WRITE_LOW, value & (uint)((1<<16)-1));
      break;

    case 2:
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI2_WRITE_HIGH, (value>>16) & (uint)((1<<16)-1));
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI2_WRITE_LOW, value & (uint)((1<<16)-1));
      break;

    case 3:
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI3_WRITE_HIGH, (value>>16) & (uint)((1<<16)-1));
      Engines.Write(Engine.Peripheral, PeripheralCommand.SPI3_WRITE_LOW, value & (uint)((1<<16)-1));
      break;
    }
  }

  #endregion
  #endregion

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void ProcessDelayedActions()
  {
    // The order matters: pending progress, dashes and ramps are emitted up to the current control
    // time, and only then is the open peripheral frame closed.
    addPendingProgress();
    DashedLine.AddDashUntil(_Times[Engine.Control]);
    PowerRamp0.AddRampUntil(_Times[Engine.Control]);
    PowerRamp1.AddRampUntil(_Times[Engine.Control]);
    closePeripheralFrame();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void FillAndRunMicroJob()
  {
    ProcessDelayedActions();

    // After the first fill, later fills happen every 250 frames (2500 µs). A new list starts its
    // first fill 2000 frames out.
    _nextFillFrame = FrameID + 250;
    // The first fill of a list flushes and starts the engines. Later fills only re-evaluate the
    // no-GC region.
    if (_kickedEngineForCurrentList)
      Engines.ReevaluateNoGCRegion();
    else
    {
      Engines.Flush();
      Engines.Kick();
      _kickedEngineForCurrentList = true;
    }
  }

  public void AddEndOfList(int listID, out double controlRuntime, out long lastFrameID, bool resetProgressTime)
  {
    controlRuntime = _Times[Engine.Control];
    // This is captured before AdvanceControlEngineBeyond adds its frames.
    lastFrameID = FrameID+1;
    AdvanceControlEngineBeyond();
    for (Engine engine = Engine.Control; (int)engine < Engines.NumberOfEngines; ++engine)
      Engines.Write(engine, PulseCommand.EOL, (uint)listID);

    Engines.Flush();
    // A list that never reached a fill frame was never started, so it must be started here.
    if(!_kickedEngineForCurrentList)
      Engines.ForceKick();
    Engines.EndNoGCRegion();

    _Times                  = Engines.ZeroTimes;
    // The returned runtime is absolute, including time before any waits.
    controlRuntime          += _startTimeOffset;
    _startTimeOffset        = 0.0;
    _startFrameID           = FrameID;
    _nextFillFrame          = FrameID + 2000;
    // When resetProgressTime is false, the time since the last progress update is carried into the
    // next list as a negative start, so the rate limit continues across lists.
    _LastProgressTime       = Engines.ZeroTimes[Engine.Control] - (resetProgressTime ? MinProgressUpdateTime : (controlRuntime-_LastProgressTime));
    _PendingProgressID      = Int32.MinValue;
    _kickedEngineForCurrentList = false;
  }

  /// <summary>
  /// Test the effect of short and long vector outputs on the Fps/Gate/LM-pins
  /// </summary>
  private void testShortVectors()
  {
    double tFpsOnGatedOn            = Enumerable.Range(0, Engines.NumberOfEngines)
                                        .Select(engine => GetNextPossibleTime((Engine)engine))
                                        .Max();
    double tFpsOffGatedOff          = tFpsOnGatedOn   + 20.0;
    double tFpsOnGatedOn2           = tFpsOffGatedOff + 0.625;
    double tFpsOffGatedOff2         = tFpsOffGatedOff + LaserSyncSuppressionTimeUs;
    double redundantFpsOff3         = tFpsOffGatedOff2 + 0.625;
    double redundantGateOff3        = tFpsOffGatedOff2 + LaserSyncSuppressionTimeUs;

    Console.Out.WriteLine($"Controller.Test: testShortVectors");
    Console.Out.WriteLine($"Engine\tNext-t0\tLast-t1");
    for (int engine = 0; engine < Engines.NumberOfEngines; ++engine)
      Console.Out.WriteLine($"{engine}\t{GetNextPossibleTime((Engine)engine)}\t{GetTime((Engine)engine)}");
    Console.Out.WriteLine($"t0={tFpsOnGatedOn:F3}us t1={tFpsOffGatedOff:F3}us t2={tFpsOnGatedOn2:F3}us t3={tFpsOffGatedOff2:F3}us t4={redundantFpsOff3:F3}us t5={redundantGateOff3:F3}us");
    Console.Out.WriteLine($"dt0={tFpsOnGatedOn-tFpsOnGatedOn:F3}us dt1={tFpsOffGatedOff-tFpsOnGatedOn:F3}us dt2={tFpsOnGatedOn2-tFpsOnGatedOn:F3}us dt3={tFpsOffGatedOff2-tFpsOnGatedOn:F3}us dt4={redundantFpsOff3-tFpsOnGatedOn:F3}us t5={redundantGateOff3-tFpsOnGatedOn:F3}us");

    // The short test leaves gaps of 20 µs, 0.625 µs and 30 µs between on and off on FPS, gate and
    // LM, starting at the latest time all engines can accept.
    EnableFps(tFpsOnGatedOn,   true);  EnableGate(tFpsOnGatedOn,   true); EnableLm(tFpsOnGatedOn,   frequency: 1,   width: 0.5, true,  laserSyncLeadinTime: Double.NaN);
    EnableFps(tFpsOffGatedOff, false); EnableGate(tFpsOffGatedOff, false); EnableLm(tFpsOffGatedOff, frequency: 1,   width: 0.5, false, laserSyncLeadinTime: Double.NaN);
    EnableFps(tFpsOnGatedOn2,  true);  EnableGate(tFpsOnGatedOn2,  true); EnableLm(tFpsOnGatedOn2,  frequency: 2,   width: 0.1, true,  laserSyncLeadinTime: Double.NaN);
    EnableFps(tFpsOffGatedOff2,false); EnableGate(tFpsOffGatedOff2,false); EnableLm(tFpsOffGatedOff2,frequency: 2,   width: 0.1, false, laserSyncLeadinTime: Double.NaN);
    EnableFps(redundantFpsOff3,true);  EnableGate(redundantFpsOff3,true); EnableLm(redundantFpsOff3,frequency: 1,   width: 0.2, true,  laserSyncLeadinTime: Double.NaN);
    EnableFps(redundantGateOff3,false);EnableGate(redundantGateOff3,false);EnableLm(redundantGateOff3,frequency: 1,   width: 0.2, false, laserSyncLeadinTime: Double.NaN);

    Console.Out.WriteLine($"Engine\tNext-t0\tLast-t1");
    for (int engine = 0; engine < Engines.NumberOfEngines; ++engine)
      Console.Out.WriteLine($"{engine}\t{GetNextPossibleTime((Engine)engine)}\t{GetTime((Engine)engine)}");
    // The list is terminated with ID 1 to run what was queued.
    AddEndOfList(1, out var _, out var _2, true);
    if (FrameID >= _nextFillFrame)
      FillAndRunMicroJob();
  }

  private void testLongVectors()
  {
    double tFpsOnGatedOn       = Enumerable.Range(0, Engines.NumberOfEngines)
                                        .Select(engine => GetNextPossibleTime((Engine)engine))
                                        .Max();
    // The long test uses gaps of hundreds of milliseconds, each ending 20 µs before the next
    // switch.
    double tFpsOffGatedOff     = tFpsOnGatedOn   + 280_000 - 20;
    double tFpsOnGatedOn2      = tFpsOnGatedOn   + 280_000;
    double tFpsOffGatedOff2    = tFpsOnGatedOn2  + 560_000 - 20;
    double redundantFpsOff3    = tFpsOnGatedOn2  + 560_000;
    double redundantGateOff3   = redundantFpsOff3+ 280_000;

    Console.Out.WriteLine($"Controller.Test: testLongVectors");
    Console.Out.WriteLine($"Engine\tNext-t0\tLast-t1");
    for (int engine = 0; engine < Engines.NumberOfEngines; ++engine)
      Console.Out.WriteLine($"{engine}\t{GetNextPossibleTime((Engine)engine)}\t{GetTime((Engine)engine)}");
    Console.Out.WriteLine($"t0={tFpsOnGatedOn:F3}us t1={tFpsOffGatedOff:F3}us t2={tFpsOnGatedOn2:F3}us t3={tFpsOffGatedOff2:F3}us t4={redundantFpsOff3:F3}us t5={redundantGateOff3:F3}us");
    Console.Out.WriteLine($"dt0={tFpsOnGatedOn-tFpsOnGatedOn:F3}us dt1={tFpsOffGatedOff-tFpsOnGatedOn:F3}us dt2={tFpsOnGatedOn2-tFpsOnGatedOn:F3}us dt3={tFpsOffGatedOff2-tFpsOnGatedOn:F3}us dt4={redundantFpsOff3-tFpsOnGatedOn:F3}us t5={redundantGateOff3-tFpsOnGatedOn:F3}us");

    EnableFps(tFpsOnGatedOn,   true);  EnableGate(tFpsOnGatedOn,   true); EnableLm(tFpsOnGatedOn,   frequency: 1,   width: 0.5, true,  laserSyncLeadinTime: Double.NaN);
    EnableFps(tFpsOffGatedOff, false); EnableGate(tFpsOffGatedOff, false); EnableLm(tFpsOffGatedOff, frequency: 1,   width: 0.5, false, laserSyncLeadinTime: Double.NaN);
    EnableFps(tFpsOnGatedOn2,  true);  EnableGate(tFpsOnGatedOn2,  true); EnableLm(tFpsOnGatedOn2,  frequency: 2,   width: 0.1, true,  laserSyncLeadinTime: Double.NaN);
    EnableFps(tFpsOffGatedOff2,false); EnableGate(tFpsOffGatedOff2,false); EnableLm(tFpsOffGatedOff2,frequency: 2,   width: 0.1, false, laserSyncLeadinTime: Double.NaN);
    EnableFps(redundantFpsOff3,true);  EnableGate(redundantFpsOff3,true); EnableLm(redundantFpsOff3,frequency: 1,   width: 0.2, true,  laserSyncLeadinTime: Double.NaN);
    EnableFps(redundantGateOff3,false);EnableGate(redundantGateOff3,false);EnableLm(redundantGateOff3,frequency: 1,   width: 0.2, false, laserSyncLeadinTime: Double.NaN);

    Console.Out.WriteLine($"Engine\tNext-t0\tLast-t1");
    for (int engine = 0; engine < Engines.NumberOfEngines; ++engine)
      Console.Out.WriteLine($"{engine}\t{GetNextPossibleTime((Engine)engine)}\t{GetTime((Engine)engine)}");
    AddEndOfList(1, out var _, out var _2, true);
    if (FrameID >= _nextFillFrame)
      FillAndRunMicroJob();
  }

  public void Test(int id)
  {
    switch (id)
    {
      case 1: testShortVectors(); break;
      case 2: testLongVectors(); break;
      default:
        throw new System.InvalidOperationException($"Cannot Controller Test: Unknown test ID {id}");
    }
  }
}
