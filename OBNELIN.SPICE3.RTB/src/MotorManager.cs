using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.Communication;
using OBNELIN.SPICE3.Utils;

using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

using NLog;

namespace OBNELIN.SPICE3.RTB
{
    // NOTE: MotorSysOperations.Instance functions called by this class should not throw exceptions
    // as they are called synchronously by ExecuteCommand, which does not catch or handle any exceptions thrown.
    // Instead SPICE should remain silent and function calling through the RPC interface.
    // Only ApplicationExceptions and OutOfTravelExceptions are allowed.
    public class MotorManager
    {
        internal const int NumberOfAxes = 4;
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        // Instance members.
        readonly double[] _hardwareOffsets = new double[NumberOfAxes];
        readonly double[] _originPositions  = new double[NumberOfAxes];
        readonly double[] _hardwareToUserOffsets  = new double[NumberOfAxes];
        private readonly object[] _updateAxisOffsetLocks = new object[NumberOfAxes];
        private readonly object[] _homingLocks = new object[NumberOfAxes];
        private readonly bool[]   _cachedHardwarePositionValid = new bool[NumberOfAxes];
        private readonly double[] _cachedHardwarePosition = new double[NumberOfAxes];

        internal Task[] ActiveHoming = new Task[NumberOfAxes];
        internal CancellationTokenSource[] HomingCts = new CancellationTokenSource[NumberOfAxes];
        private readonly double[] _homedPositions = new double[NumberOfAxes];

        /// <summary>
        /// Gets the <see cref="IsHomed"/> state of <paramref name="axis"/>.
        /// </summary>
        public bool IsHomed(MotorAxis axis)
        {
            // NaN marks an axis that is not homed. Home stores the hardware position on success,
            // and ClearHome resets it to NaN.
            return !double.IsNaN(_homedPositions[(int)axis]);
        }

        private MotorManager()
        {
            for (int a = 0; a < NumberOfAxes; a++)
            {
                _updateAxisOffsetLocks[a] = new object();
                _homingLocks[a] = new object();
                _homedPositions[a] = Double.NaN;
            }

            InvalidatePositionCache();
        }

        internal static MotorManager Instance { get; } = new MotorManager();

        /// <summary>
        /// Stops all axes, clears their position and reverts any configuration variable override
        /// Called by <see cref="CommandManager.ResetToDefaults"/>
        /// </summary>
        internal void ResetToDefaults()
        {
            InvalidatePositionCache();
            Array.Clear(_cachedHardwarePosition, 0, NumberOfAxes);
            Array.Clear(_hardwareOffsets, 0, NumberOfAxes);

            for (var a = 0; a < NumberOfAxes; a++)
            {
                if (HomingCts[a] != null)
                {
                    HomingCts[a].Cancel();
                    // The homing task is awaited after cancelling it so that it has left its
                    // finally cleanup before the axis is stopped and its alarm cleared; a failed
                    // or cancelled homing has left it too.
                    try
                    {
                        ActiveHoming[a].Wait();
                    }
                    catch (AggregateException)
                    {
                    }
                }
                HomingCts[a] = null;
                ActiveHoming[a] = null;
                SetHardwareOffset((MotorAxis)a, 0);
                MotorSysOperations.Instance.Stop((MotorAxis)a);
                MotorSysOperations.Instance.ClearAlarm((MotorAxis)a);
            }
        }

        internal void SetHardwareOffset(MotorAxis axis, double hardwareOffset)
        {
            SetAxisVariables(axis, hardwareOffset, double.NaN);
        }

        internal void SetOriginPosition(MotorAxis axis, double originPosition)
        {
            SetAxisVariables(axis, double.NaN, originPosition);
        }

        private void SetAxisVariables(MotorAxis axis, double hardwareOffset = double.NaN, double originPosition = double.NaN)
        {
            int axisIndex = (int) axis;
            lock (_updateAxisOffsetLocks[axisIndex])
            {
                if (!double.IsNaN(hardwareOffset)) {
                    _hardwareOffsets[axisIndex] = hardwareOffset;
                }
                if (!double.IsNaN(originPosition)) {
                    _originPositions[axisIndex] = originPosition;
                }
                // Recomputed on every change so that the user position is always hardware + origin
                // - hardwareOffset. A NaN argument leaves the corresponding stored value
                // unchanged.
                _hardwareToUserOffsets[axisIndex] = _originPositions[axisIndex] - _hardwareOffsets[axisIndex];
            }
        }

        /// <summary>
        /// Converts a position from the user into a position in the hardware. Simple subtraction with an offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal double FromUserDomain(MotorAxis axis, double userPosition)
        {
            return userPosition - _hardwareToUserOffsets[(int)axis];
        }

        /// <summary>
        /// Converts a position from the hardware into a position in the user domain, which can be an offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal double ToUserDomain(MotorAxis axis, double hardwarePosition)
        {
            return hardwarePosition + _hardwareToUserOffsets[(int)axis];
        }

        /// <summary>
        /// Converts a position from the hardware into a position in the user domain, which can be an offset.
        /// </summary>
        private double ToUserDomainLogged(MotorAxis motorAxis, double hardwarePosition)
        {
            int axisIndex           = (int) motorAxis;
            double hardwareOffset   = _hardwareOffsets[axisIndex];
            double originPosition   = _originPositions[axisIndex];
            double computedOffset   = _hardwareToUserOffsets[axisIndex];

            double userPosition;
            // Detects the cached offset drifting out of step with its two inputs. When it does,
            // the user position is computed from the inputs directly.
            if (computedOffset != originPosition - hardwareOffset)
            {
                userPosition = hardwarePosition - hardwareOffset + originPosition;
                log.Error("Current pos. of {0}: User {1} = Hardware {2} - HardwareOffset {3} + OriginPosition {4}",
                motorAxis, userPosition, hardwarePosition, hardwareOffset, originPosition);
            }
            else 
            {
                userPosition = hardwarePosition + computedOffset;
                log.Info("Current pos. of {0}: User {1} = Hardware {2} - HardwareOffset {3} + OriginPosition {4}",
                motorAxis, userPosition, hardwarePosition, hardwareOffset, originPosition);
            }

            return userPosition;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Movement fromUserTarget(MotorAxis axis, double userTarget, bool isRelative, double current)
        {
            return isRelative
            ? Movement.FromRelative(axis, userTarget/*rel*/, current)
            : Movement.FromAbsolute(axis, FromUserDomain(axis, userTarget/*abs*/), current);
        }

        internal void InvalidatePositionCache(MotorAxis axis,
        [CallerMemberName] string callerName=null,
        [CallerFilePath] string callerPath=null,
        [CallerLineNumber] int callerLine=0)
        {
            log.Info("[{Caller}] Invalidating cached position of axis {axis}...", CallerInfo.Create(callerName, callerPath, callerLine), axis);
            _cachedHardwarePositionValid[(int)axis] = false;
        }

        internal void InvalidatePositionCache(
        [CallerMemberName] string callerName=null,
        [CallerFilePath] string callerPath=null,
        [CallerLineNumber] int callerLine=0)
        {
            log.Info("[{Caller}] Invalidating cached position of all axes...", CallerInfo.Create(callerName, callerPath, callerLine));
            for (int a = 0; a < NumberOfAxes; a++)
            {
                _cachedHardwarePositionValid[a] = false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double getHardwarePosition(MotorAxis motorAxis)
        {
            return !_cachedHardwarePositionValid[(int) motorAxis]
            ? readHardwarePosition(motorAxis)
            : _cachedHardwarePosition[(int) motorAxis];
        }

        // This method will do an unconditional and synchronous query for the position.
        /// <summary>
        /// WARNING: This method updates the PCU-side cached position, so it should not be used except as a source for updating the client cache.
        /// In normal operation, this function will not be accessible to RPC calls, only when no move is active.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double readHardwarePosition(MotorAxis motorAxis)
        {
            // Updates the cache as a side effect, so later cached reads return this value.
            double position = _cachedHardwarePosition[(int) motorAxis] = MotorSysOperations.Instance.GetCurrent(motorAxis).Position;
            _cachedHardwarePositionValid[(int) motorAxis] = true;
            return position;
        }

        internal double ReadUserPosition(MotorAxis motorAxis)
        {
            double hardwarePosition = readHardwarePosition(motorAxis); // read by external query that really needs a fresh new position
            return ToUserDomainLogged(motorAxis, hardwarePosition);
        }

        internal double GetUserPosition(MotorAxis motorAxis)
        {
            double hardwarePosition = getHardwarePosition(motorAxis); // may be cached, so may be a low level of certanity that this is the current position
            return ToUserDomainLogged(motorAxis, hardwarePosition);
        }

        public bool IsWithinSoftLimits(MotorAxis axis)
        {
            double userPosition = GetUserPosition(axis);
            return CheckSoftLimit(axis, userPosition, false);
        }

        public bool CheckSoftLimit(MotorAxis axis, double absUserPosition, bool throwException)
        {
            if  ((MotorConfigManager.Instance.Config.Axes[(int)axis].EnableSoftLimit & Limit.Minimum) != 0 &&
                 absUserPosition < MotorConfigManager.Instance.Config.Axes[(int)axis].MinimumSoftLimit)
            {
                if (throwException) {
                        throw new OutOfTravelException(string.Format("Move of Axis {0} exceeds lower soft limit. Minimum={1}, Actual={2}.",
                        axis,
                        MotorConfigManager.Instance.Config.Axes[(int)axis].MinimumSoftLimit,
                        absUserPosition));
                } else return false;
            }
            else if ((MotorConfigManager.Instance.Config.Axes[(int)axis].EnableSoftLimit & Limit.Maximum) != 0 &&
                     absUserPosition > MotorConfigManager.Instance.Config.Axes[(int)axis].MaximumSoftLimit)
            {
                if (throwException) {
                        throw new OutOfTravelException(string.Format("Move of Axis {0} exceeds upper soft limit. Maximum={1}, Actual={2}.",
                        axis,
                        MotorConfigManager.Instance.Config.Axes[(int)axis].MaximumSoftLimit,
                        absUserPosition));
                } else return false;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool checkSoftLimit(ref Movement movement, bool throwException)
        {
            return CheckSoftLimit(movement.Axis, ToUserDomain(movement.Axis, movement.End), throwException);
        }

        /// <summary>
        /// Starts a motor movement.
        /// </summary>
        private void executeMotorCommand(MotorAxisCommand command, ref Movement movement, double minVelocity, double velocity, double acceleration)
        {
            // Go accepts either kind of movement. MoveAbsolute requires an absolute movement, and
            // every other command requires a relative one.
            if (command != MotorAxisCommand.Go && (command == MotorAxisCommand.MoveAbsolute ? movement.IsRelative : !movement.IsRelative))
                throw new InvalidOperationException($"{command} is incompatible with movement {movement}");

            log.Info("Executing motor command '{1}': axis={0} target={2} minv={3} v={4} a={5}...",
            movement.Axis, command, movement.MotorTarget, minVelocity, velocity, acceleration);

            // set and execute (move/jog/home) a command for a single motor axis with given parameters
            MotorSysOperations.Instance.SetTarget(movement.Axis, command,
            movement.MotorTarget, minVelocity, velocity, acceleration);
            MotorSysOperations.Instance.Execute(movement.Axis);
        }

        private double homeAtCurrentPosition(MotorAxis axis, bool setOrigin)
        {
            double hardwareOffset = _hardwareOffsets[(int) axis];
            double currentPosition = readHardwarePosition(axis);
            if (setOrigin) {
                // The current hardware position becomes the hardware offset. For example, a
                // reading of 12.5 makes the user position here equal to the origin position.
                SetHardwareOffset(axis, currentPosition);
                log.Info("Homed axis {0} at current position. oldHardwareOffset={1} newHardwareOffset={2}", axis, hardwareOffset, currentPosition);
            }
            else {
                log.Info("Homed axis {0} at current position. Do nothing as setOrigin is false.", axis);
            }

            // The homed position returned is the one before the home-offset move.
            moveByHomeOffset(axis);
            return currentPosition;
        }

        // Detect the home sensor state provided by the home sensor board.
        private bool isHomeInputActive(MotorAxis axis, HomeInput input)
        {
            uint aux;
            switch (input) {
                case HomeInput.Home:
                    aux = PortSysOperations.Instance.ReadSfio(1) & (1u << (int) axis);
                    break;
                case HomeInput.Limit1:
                    aux = PortSysOperations.Instance.ReadSfio(2) & (1u << (int) axis);
                    break;
                case HomeInput.Limit0:
                    // Left-limit bits sit four bits above the right-limit bits in the same
                    // register. The shift binds before &, so the mask is the axis bit shifted up
                    // by 4.
                    aux = PortSysOperations.Instance.ReadSfio(2) & (1u << (int) axis) << 4;
                    break;
                default:
                    throw new NotSupportedException($"{input} not supported");
            }
            return aux != 0;
        }

        private bool uncheckedMove1DAndWait(MotorAxisCommand command, ref Movement movement,
        double velocity, double acceleration, int timeout_ms = -1)
        {
            return uncheckedMove1DAndWait(command, ref movement, velocity, acceleration, ref timeout_ms);
        }

        private bool uncheckedMove1DAndWait(MotorAxisCommand command, ref Movement movement,
        double velocity, double acceleration, ref int timeout_ms)
        {
            double minVelocity = MotorConfigManager.Instance.Config.Axes[movement.AxisIndex].MinimumVelocity;

            if (timeout_ms < 0)
            {
                double seconds = calculateMoveTime(Math.Abs(movement.Delta), minVelocity, velocity, acceleration);
                // Timeout budget: the computed move time plus a fixed 1000 ms margin, clamped to
                // Timeout.Infinite when it would not fit in an int. A negative timeout_ms means
                // "compute it"; the value actually used is written back through the ref so callers
                // can report it.
                double ms = 1000 * seconds + 1_000;
                timeout_ms = ms <= int.MaxValue ? (int) ms : Timeout.Infinite;
            }

            MotorAxis currentAxis = movement.Axis;
            try
            {
                ChannelManager.Instance.pcuEvents.DisableClientMoveDone(currentAxis);
                executeMotorCommand(command, ref movement, minVelocity, velocity, acceleration);
                log.Info("{0}({1}): Waiting for move done, timeout={2}ms...", command, currentAxis, timeout_ms);
                // The client move-done notification is suppressed before the command starts and
                // re-enabled by the wait, so the client does not see an intermediate move done
                // while this method is waiting on it itself.
                return ChannelManager.Instance.pcuEvents.WaitForMoveDoneAndReEnable(currentAxis, timeout_ms);
            }
            catch (Exception)
            {
                // On any failure the cached hardware position no longer matches the motor, so it
                // is invalidated before the exception propagates.
                InvalidatePositionCache(currentAxis);
                throw;
            }
        }

        private double homeToSensor(MotorAxis axis, HomeInput input, MotorAxisVariables mav, double maxDistance, bool setOrigin, CancellationToken cancellationToken)
        {
            try
            {
                // The e-stop deceleration is set to the homing acceleration so a limit-triggered
                // stop brakes at the same rate the homing moves use.
                MotorSysOperations.Instance.SetEstopAcceleration(axis, mav.HomingAcceleration);
                MotorAxisCommand homeToLimit = input == HomeInput.Limit1 ? MotorAxisCommand.BreakToRightLimit
                                             : input == HomeInput.Limit0  ? MotorAxisCommand.BreakToLeftLimit
                                             : default(MotorAxisCommand);
                // Only limit-sensor homing sets the break-to-limit command and clears the alarm
                // first; home-sensor homing leaves both unchanged.
                if (homeToLimit != default(MotorAxisCommand)) {
                    MotorSysOperations.Instance.SetCommand(axis, homeToLimit);
                    MotorSysOperations.Instance.ClearAlarm(axis);
                }

                bool isMethodAscending = mav.HomingMethod == HomingMethod.MaximumHome
                    || mav.HomingMethod == HomingMethod.MaximumLimit;

                if (!(maxDistance > 0)) {
                    // unlimited homing: limit at position limit of 24 bit signed
                    maxDistance = ((1 << (24 - 1)) - 1) / Controller.Instance.StepsPerUnit[(int)axis];
                }

                // The first seek uses maxDistance as its base. Each later seek uses the distance
                // the previous seek actually travelled, so slow passes search only around the edge
                // already found.
                double lastAbsHomedDistance = maxDistance;
                InvalidatePositionCache(axis);
                // Read only to log the total homing distance. The cache was invalidated just
                // before, so this is a fresh hardware read.
                double originalHardwarePos = getHardwarePosition(axis);
                double homePos = double.NaN;

                cancellationToken.ThrowIfCancellationRequested();
                MotorSysOperations.Instance.EnableZeroing(axis, false);

                // In the first iteration we move in homing direction with high speed in order to reach slow speed area as soon
                // as possible. MotorMoveDone will be asserted once the edge has been detected.
                // contains waiting for move done
                ac(true, mav.HomingFastSpeed, true, cancellationToken);

                // In the second iteration the motor is moved in inverse direction at slow speed until the
                // falling edge of the home sensor is detected.
                // contains waiting for move done
                ac(false, mav.HomingSlowSpeed, false, cancellationToken);

                // Exact calibration using slow speed. This does not require an extra move to a defined point of origin outside the
                // home sensors region, the position when the rising edge is detected becomes the calibration point.
                // contains waiting for move done
                MotorSysOperations.Instance.EnableZeroing(axis, setOrigin);
                // The final slow rising-edge seek skips the input pre-check so it always runs.
                // Zeroing is enabled only for this pass when setOrigin is true, which makes this
                // edge the calibration point.
                ac(true, mav.HomingSlowSpeed, true, cancellationToken, false);

                // Finally, restore default state.
                MotorSysOperations.Instance.EnableZeroing(axis, false);
                // homeToLimit is passed on so the home-offset move keeps the limit-break command
                // bits and does not trip a limit alarm while still on the sensor.
                moveByHomeOffset(axis, mav, homeToLimit);

                if (setOrigin) {
                    // After zeroing on the sensor edge the hardware position already starts from
                    // zero, so the hardware offset is reset to 0 instead of being set to the
                    // current position.
                    SetHardwareOffset(axis, 0);
                }

                log.Info("Homed axis {0} from {1} to {2}. distance={3}, homeOffset={4}, currentUserPos={5}",
                    axis, originalHardwarePos, homePos, homePos - originalHardwarePos,
                    mav.HomeOffset, GetUserPosition(axis));

                return homePos;

                void ac(bool toRisingEdge, double velocity, bool backtracking,
                        CancellationToken cancellationToken,
                        bool checkInputBeforeHoming = true)
                {
                    // The limit-break bits are ORed into the seek command. When homing to the home
                    // sensor, homeToLimit is the default value and adds nothing.
                    MotorAxisCommand command = (toRisingEdge ? MotorAxisCommand.SeekRisingEdge : MotorAxisCommand.SeekFallingEdge) | homeToLimit;
                    // A rising-edge seek is skipped when the input is already active, and a
                    // falling-edge seek is skipped when it is already inactive, because that edge
                    // cannot occur from the current state.
                    if (checkInputBeforeHoming && toRisingEdge == isHomeInputActive(axis, input)) {
                        log.Info("{0}({1}): {2} signal is already {3}. Skipping {0}.",
                            command, axis, input, toRisingEdge ? "active" : "inactive");
                        return;
                    }

                    double acceleration = mav.HomingAcceleration;

                    // maxDistance depends on current velocity, so recalculate for each iteration.
                    double maxDistanceFromSpeed = lastAbsHomedDistance + 2 * velocity * velocity / acceleration;
                    // Travel is positive when the method's direction matches the edge sought.
                    // Ascending methods seek rising edges forward and falling edges backward;
                    // descending methods do the opposite.
                    bool auxIsAscending = isMethodAscending == toRisingEdge;
                    double maxDistance = auxIsAscending ? maxDistanceFromSpeed : -maxDistanceFromSpeed;

                    // Store current machine position before beginning a new move.
                    double startingPosition = getHardwarePosition(axis);
                    MotorSysOperations.Instance.ClearHome(axis);

                    log.Info("{0}({1}): Homing in {2} direction... startPos={3} maxDist={4}",
                    command, axis, auxIsAscending ? "positive" : "negative", startingPosition, maxDistance);

                    int timeout_ms = -1;
                    var movement = Movement.FromRelative(axis, maxDistance, startingPosition);
                    if (!uncheckedMove1DAndWait(command, ref movement, velocity, acceleration, ref timeout_ms))
                    {
                        // A timeout caused by cancellation is reported as
                        // OperationCanceledException rather than as a homing failure.
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new ApplicationException($"Homing axis {axis} failed: the home sensor has not been reached within the expected time limit of {timeout_ms}ms");
                    }
                    if (!MotorSysOperations.Instance.IsHomed(axis))
                    {
                        throw new ApplicationException($"Homing axis {axis} failed: Could not detect the home flag");
                    }

                    InvalidatePositionCache(axis);
                    // The position latched at the edge is taken from the sensor register, not from
                    // the current position, because the motor keeps moving while it decelerates
                    // past the edge.
                    homePos = MotorSysOperations.Instance.GetSensorPosition(axis);
                    lastAbsHomedDistance = Math.Abs(homePos - startingPosition);

                    if (backtracking)
                    {
                        // Move slightly "backwards" to compensate for the motor still needing to decelerate when the edge is detected

                        // Using the kinematic equation: v_f^2 = 2 * a_ss * d_offs
                        double velocity_f = Math.Sqrt(2 * acceleration * lastAbsHomedDistance);
                        if (velocity_f > velocity) {
                            velocity_f = velocity; // ensure we don't overshoot
                        }
                        double time = velocity_f / acceleration;

                        // Using the kinematic equation: d_offset = 0.5 * a_ss * t^2
                        double offset = 0.5 * acceleration * time * time;
                        if (auxIsAscending) {
                            offset = -offset;
                        }

                        log.Info("{0}({1}): Backtracking by {2} units to compensate for deceleration after the edge...", command, axis, offset);
                        // The soft-limit check is skipped here because homing may run outside the
                        // configured travel range.
                        getMovement(out movement, axis, offset, true, false);
                        uncheckedMove1DAndWait(MotorAxisCommand.MoveRelative | homeToLimit, ref movement, mav.HomingSlowSpeed, mav.HomingAcceleration);
                    }

                    // Motor is homed successfully
                    log.Info("{0}({1}) succeeded: Homed from {2} to {3}. distance={4} currentMachinePos={5}", command, axis, startingPosition, homePos, lastAbsHomedDistance, getHardwarePosition(axis));
                }
            }
            finally
            {
                // Runs on success, failure and cancellation, so the axis always leaves homing with
                // client move-done enabled, the home flag cleared, zeroing off and no limit-break
                // command set.
                ChannelManager.Instance.pcuEvents.EnableClientMoveDone(axis);
                MotorSysOperations.Instance.ClearHome(axis);
                MotorSysOperations.Instance.EnableZeroing(axis, false);
                MotorSysOperations.Instance.SetCommand(axis, default(MotorAxisCommand));
            }
        }

        // Performs the move to the defined "home offset" position. It's
        // important that if this turns out to be negative we travel in the direction
        // "away" from the home sensor. This is just a relative position command, but
        // we want to do it at the SlowSpeed to ensure consistency. Because we've deferred
        // the zero-crossing to the exact step position we detect the positive sensor edge,
        // we don't (shouldn't) have a rounding error correction to worry about here.
        private void moveByHomeOffset(MotorAxis axis,
                            MotorAxisVariables mav = null,
                            MotorAxisCommand suppressLimitAlaram = 0)
        {
            if (mav == null) {
                mav = MotorVariableManager.Instance.Config.Axes[(int)axis];
            }

            // Returns early for zero and for NaN; both comparisons are false for NaN.
            if (!(mav.HomeOffset > 0 || mav.HomeOffset < 0))
                return;

            getMovement(out var movement, axis, mav.HomeOffset, true, false);
            uncheckedMove1DAndWait(MotorAxisCommand.MoveRelative | suppressLimitAlaram, ref movement, mav.HomingSlowSpeed, mav.HomingAcceleration);
        }

        /// <summary>
        /// Clears the home signal for the specified axis.
        /// </summary>
        // Actively clears the home flag for the given axis to make sure calibration is repeatable after successful calibration or EStop.
        // Might be expensive since the LVDS cycle time is unknown.
        public void ClearHome(MotorAxis axis)
        {
            _homedPositions[(int)axis] = double.NaN;
            MotorSysOperations.Instance.ClearHome(axis);
        }

        /// <summary>
        /// Homes the given axis.
        /// Returns the homed position, or throws an exception if homing fails.
        /// </summary>
        /// <param name="setOrigin">
        /// This parameter is <see langword="false"/> when called by an internal
        /// automatic calibration command, and thus only affects the last sensor position.
        /// </param>
        /// <param name="cancellationToken">
        /// Cancels homing at any point, but does not necessarily place the motor into
        /// a homed position.
        /// </param>
        public double Home(MotorAxis axis, HomeInput input, double maxDistance, bool setOrigin, CancellationToken cancellationToken)
        {
            lock (_homingLocks[(int)axis])
            {
                // The axis counts as unhomed from the start of homing. It is marked homed again
                // only on success.
                _homedPositions[(int)axis] = Double.NaN;

                MotorAxisVariables mav = MotorVariableManager.Instance.Config.Axes[(int)axis];
                log.Info("Homing axis {0} using method {1}...", axis, mav.HomingMethod);

                try
                {
                    // If the motor was moving before the home command was issued, we need to stop it first.
                    if (MotorSysOperations.Instance.IsMoving(axis))
                    {
                        ChannelManager.Instance.pcuEvents.DisableClientMoveDone(axis);
                        MotorSysOperations.Instance.Stop(axis);
                        // Optimal timeout value is roughly the time to decelerate from max velocity to 0 using max acceleration.
                        int timeout_ms = (int)Math.Abs(1.0E3 * mav.Velocity / mav.Acceleration) + 1000;

                        log.Info("Axis {0} is moving. Stop before homing, with timeout of {1} ms", axis, timeout_ms);
                        // A timed-out wait is tolerated when the motor has nevertheless stopped.
                        // Only a motor still moving aborts the homing.
                        if (!ChannelManager.Instance.pcuEvents.WaitForMoveDoneAndReEnable(axis, timeout_ms)
                        && MotorSysOperations.Instance.IsMoving(axis))
                        {
                            throw new InvalidOperationException($"Homing axis {axis} cannot continue. Motor is still moving after {timeout_ms} ms.");
                        }
                        // The client move-done was suppressed for the stop, so the event is raised
                        // explicitly here.
                        ChannelManager.Instance.EventManager.RaiseMoveDoneEvent(axis);
                    }

                    MotorSysOperations.Instance.ClearHome(axis);

                    double pos = double.NaN;
                    if (mav.HomingMethod == HomingMethod.CurrentPosition)
                    {
                        pos = homeAtCurrentPosition(axis, setOrigin);
                    }
                    else if (mav.HomingMethod == HomingMethod.MinimumLimit
                          || mav.HomingMethod == HomingMethod.MaximumLimit
                          || mav.HomingMethod == HomingMethod.MinimumHome
                          || mav.HomingMethod == HomingMethod.MaximumHome)
                    {
                        pos = homeToSensor(axis, input, mav, maxDistance, setOrigin, cancellationToken);
                    }
                    else
                    {
                        throw new NotSupportedException($"Unknown homing method: {mav.HomingMethod}");
                    }

                    double userPos = ToUserDomain(axis, pos);
                    // The hardware position is stored, but the user-domain value is returned. Any
                    // later offset change therefore moves the reported user position but leaves
                    // the homed state as it is.
                    _homedPositions[(int)axis] = pos;
                    return userPos;
                }
                catch (Exception)
                {
                    InvalidatePositionCache(axis);
                    throw;
                }
            }
        }

        /// <summary>
        /// Calculate values needed for absolute & couple
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void CalculateSingleAxisMove(MotorAxis axis, double userTarget, bool isRelative, out double dt, out double distance, out double minVelocity, out double velocity, out double acceleration)
        {
            getMovement(out var movement, axis, userTarget, isRelative, updateCache: false);
            calculateSingleAxisMove(movement, out dt, out distance, out minVelocity, out velocity, out acceleration);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void calculateSingleAxisMove(Movement movement, out double dt, out double distance, out double minVelocity, out double velocity, out double acceleration)
        {
            distance    = movement.Delta;
            minVelocity = MotorConfigManager.Instance.Config.Axes[movement.AxisIndex].MinimumVelocity;

            var mav      = MotorVariableManager.Instance.Config.Axes[movement.AxisIndex];
            velocity     = mav.Velocity;
            acceleration = mav.Acceleration;

            dt = calculateMoveTime(distance, minVelocity, velocity, acceleration);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double calculateMoveTime(double distance, double minVelocity, double velocity, double acceleration)
        {
            // Distance needed to accelerate from minVelocity to velocity, (v^2 - vmin^2)/(2a). A
            // non-positive value means velocity <= minVelocity or a sign problem, and the call
            // throws.
            double dT1d2 = 0.5 * (velocity * velocity - minVelocity * minVelocity) / acceleration;
            if (dT1d2 <= 0) {
                throw new System.ArgumentException($"Cannot calculate motor move time. One or more illegal parameters: MinVelocity={minVelocity}, Velocity={velocity}, Acceleration={acceleration}");
            }
            // Distance left at full speed after acceleration and deceleration. For example, with
            // vmin=0, v=10, a=100 and distance 5, the ramps take 1, the leftover is 4, and the
            // time is 2*0.1 + 4/10 = 0.6 s.
            double distanceLeftover = distance - 2 * dT1d2;

            if (distanceLeftover >= 0)
            {
                double acceldecelTime = (velocity - minVelocity) / acceleration;
                return 2 * acceldecelTime + distanceLeftover / velocity;
            }
            else
            {   // Now we can't reach full velocity, so calculate a velocity reachable this distance,
                // then return 2x the acceldecel time to that point.
                dT1d2 = 0.5 * distance;
                // Peak speed reached at half the distance: sqrt(vmin^2 + 2*a*d/2). The time is
                // twice the ramp time up to that speed.
                double acceldecelTime = (Math.Sqrt(minVelocity * minVelocity + 2 * acceleration * dT1d2) - minVelocity) / acceleration;
                return 2 * acceldecelTime;
            }
        }

        /// <summary>
        /// Calculate values needed for absolute & couple
        /// </summary>
        internal void CalculateCoordinatedMove(Point4D userTarget, int axisCount, bool relative, out double dt, out Point4D deltas, out double minVelocity, out Point4D velocities, out Point4D accelerations)
        {
            var movements = new Movement[axisCount];
            getMovements(movements, userTarget, axisCount, relative, updateCache: false);
            calculateCoordinatedMove(movements, out dt, out deltas, out minVelocity, out velocities, out accelerations);
        }

        private bool getMovement(out Movement movement, MotorAxis axis, double userTarget, bool isRelative, bool checkSoftLimit = true, bool throwException = true, bool updateCache = true)
        {
            movement = fromUserTarget(axis, userTarget, isRelative, getHardwarePosition(axis));
            bool withinLimits = !checkSoftLimit || this.checkSoftLimit(ref movement, throwException);
            // The cache takes the planned end position, not a reading, so later relative moves
            // chain from it. The validity flag is left unchanged, and calculation-only calls,
            // which move nothing, leave the cache as it is.
            if (updateCache) _cachedHardwarePosition[(int)axis] = movement.End;
            return withinLimits;
        }

        private bool getMovements(Movement[] movements, Point4D userTarget, int axisCount, bool isRelative, bool checkSoftLimit = true, bool throwException = true, bool updateCache = true)
        {
            bool withinLimits = true;
            for (int i = 0; i < axisCount; ++i)
            {
                // Every axis is checked even after a failure. When throwException is set, the
                // first out-of-limit axis throws and stops the loop.
                bool wl = getMovement(out movements[i], (MotorAxis)i, userTarget[i], isRelative, checkSoftLimit, throwException, updateCache);
                withinLimits &= wl;
            }
            return withinLimits;
        }

        private void calculateCoordinatedMove(Movement[] movements, out double dt, out Point4D deltas, out double minVelocity, out Point4D velocities, out Point4D accelerations)
        {
            int axisCount = movements.Length;

            // Calculate delta per axis, total delta, unit vector
            deltas = new Point4D();
            double deltaSquaredSum = 0;
            for (int i = 0; i < axisCount; ++i)
            {
                deltas[i] = movements[i].Delta;
                deltaSquaredSum += movements[i].Delta * movements[i].Delta;
            }
            double delta = Math.Sqrt(deltaSquaredSum);

            Point4D unitVector = new Point4D();
            for (int i = 0; i < axisCount; ++i)
            {
                // The unit vector holds absolute components, so per-axis velocity and acceleration
                // are magnitudes; direction comes from each movement's target. A zero total delta
                // divides 0 by 0 and yields NaN.
                unitVector[i] = Math.Abs(movements[i].Delta / delta);
            }

            // Get min velocity of all axes and make sure they are all the same
            minVelocity = MotorConfigManager.Instance.Config.Axes[0].MinimumVelocity;
            for (int i = 1; i < axisCount; ++i)
            {
                double v = MotorConfigManager.Instance.Config.Axes[i].MinimumVelocity;
                // All axes must share a minimum velocity within 1e-6 because a single minVelocity
                // is used for the whole coordinated move.
                if (Math.Abs(minVelocity - v) > 1e-6) {
                    throw new ArgumentException(
                        $"Cannot set up the coordinated {axisCount}D move: all axes' minimum velocities must be unique. " +
                        $"Minimum velocities are {minVelocity} and {v} for axis 0 and {i}, respectively. Other mismatches may exist.");
                }
            }

            // Calculate moveTime
            MotorVariables mv = MotorVariableManager.Instance.Config;
            double velocity     = mv.CoordinatedVelocity;
            double acceleration = mv.CoordinatedAcceleration;
            dt = calculateMoveTime(delta, minVelocity, velocity, acceleration);

            // Iterate and save velocity and acceleration vectors
            velocities    = new Point4D();
            accelerations = new Point4D();
            for (int i = 0; i < axisCount; ++i)
            {
                velocities[i]    = velocity * unitVector[i];
                accelerations[i] = acceleration * unitVector[i];
            }
        }

        internal void Move1D(MotorAxis axis, double userTarget, bool isRelative, bool checkSoftLimit = true)
        {
            try {
                getMovement(out var movement, axis, userTarget, isRelative, checkSoftLimit);
                calculateSingleAxisMove(movement, out var moveTime, out var distance, out var minVelocity, out var velocity, out var acceleration);

                var command = isRelative ? MotorAxisCommand.MoveRelative : MotorAxisCommand.MoveAbsolute;
                executeMotorCommand(command, ref movement, minVelocity, velocity, acceleration);
            } catch (Exception) {
                InvalidatePositionCache(axis);
                throw;

            }
        }

        private void move(int axisCount, Point4D userTarget, bool isRelative, bool checkSoftLimit = true)
        {
            var movements = new Movement[axisCount];

            try {
                getMovements(movements, userTarget, axisCount, isRelative, checkSoftLimit);
                calculateCoordinatedMove(movements, out var moveTime, out var axisDeltas, out var minVelocity, out var velocities, out var accelerations);

                var command = isRelative ? MotorAxisCommand.MoveRelative : MotorAxisCommand.MoveAbsolute;
                for (int i = 0; i < axisCount; ++i)
                {
                    executeMotorCommand(command, ref movements[i], minVelocity, velocities[i], accelerations[i]);
                }
            } catch (Exception) {
                InvalidatePositionCache();
                throw;
            }
        }

        public void MoveAbsolute(int axisCount, Point4D target) { move(axisCount, target, isRelative: false); }
        public void MoveRelative(int axisCount, Point4D target) { move(axisCount, target, isRelative: true); }

        public void MoveAtVelocity(MotorAxis axis, bool positiveDirection = true)
        {
            InvalidatePositionCache(axis);
            ChannelManager.Instance.pcuEvents.DisableClientMoveDone(axis); // Move done is triggered manually

            var movement = Movement.FromGoAtVelocity(axis, positiveDirection);
            executeMotorCommand(MotorAxisCommand.Go, ref movement,
                MotorConfigManager.Instance.Config.Axes[(int)axis].MinimumVelocity,
                MotorVariableManager.Instance.Config.Axes[(int)axis].Velocity,
                MotorVariableManager.Instance.Config.Axes[(int)axis].Acceleration);
            try
            {
                // Waits at most 500 ms so that a move done arriving immediately is absorbed; a
                // timeout is expected while the axis keeps running.
                ChannelManager.Instance.pcuEvents.WaitForMoveDoneAndReEnable(axis, 500);
            }
            catch (TimeoutException)
            {
            }
        }

        public void Stop(MotorAxis axis)
        {
            log.Info("Stopping axis {0}...", axis);
            InvalidatePositionCache(axis);
            MotorSysOperations.Instance.Stop(axis);
        }
        
        private struct Movement
        {
            public readonly MotorAxis Axis;
            public readonly double MotorTarget;
            public readonly bool IsRelative;
            public readonly double Start;
            public readonly double End;

            public readonly double Delta;
            public int AxisIndex => (int) Axis;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private Movement(MotorAxis axis,
                            double motorTarget, bool isRelative,
                            double start, double end,
                            double delta)
            {
                Axis        = axis;
                MotorTarget = motorTarget;
                IsRelative  = isRelative;
                Start       = start;
                End         = end;
                Delta       = delta;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static Movement FromAbsolute(MotorAxis axis, double absoluteHardwarePos, double current)
            {
                return new Movement(axis, absoluteHardwarePos, false, current, absoluteHardwarePos, absoluteHardwarePos - current);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static Movement FromRelative(MotorAxis axis, double relativeDistance, double current)
            {
                return new Movement(axis, relativeDistance, true, current, current + relativeDistance, relativeDistance);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static Movement FromGoAtVelocity(MotorAxis axis, bool isAscending)
            {
                // A Go movement has no start, end or delta (all NaN); its target of +1 or -1
                // encodes only the direction.
                return new Movement(axis, isAscending ? 1 : -1, true, double.NaN, double.NaN, double.NaN);
            }

            public override string ToString()
            {
                return $"[{Axis} {(IsRelative ? "Rel" : "Abs")} Target={MotorTarget}] ( {End} - {Start} = {Delta} )";
            }
        }
    }
}
