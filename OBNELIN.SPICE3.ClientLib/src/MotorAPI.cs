using System;
using System.Threading;
using OBNELIN.SPICE3.Utils;
using OBNELIN.SPICE3.MsgPack.CustomSerialization;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// Client API for interfacing with Motor hardware
    /// </summary>
    public class MotorAPI : Spice3API, IConfigAPI<MotorConfig>, IVariablesAPI<MotorVariables>
    {
        internal MotorAPI(ClientAPI client) : base(client)
        {
        }

        /// <summary>
        /// Gets the current in-memory configuration
        /// </summary>
        [SPICE3APICALL]
        public MotorConfig GetConfig() => Client.Adapter.Call<MotorConfig>("GetMotorConfig");

        /// <summary>
        /// Sets the current in-memory config to the specified parameter
        /// </summary>
        /// <param name="config">The config to set</param>
        [SPICE3APICALL]
        public void SetConfig(MotorConfig config) => Client.Adapter.Call("SetMotorConfig", config);

        /// <summary>
        /// Loads the configuration from permanent storage, overwriting the current config
        /// </summary>
        [SPICE3APICALL]
        public void LoadConfig() => Client.Adapter.Call("LoadMotorConfig");

        /// <summary>
        /// Stores the current config to permanent storage
        /// </summary>
        [SPICE3APICALL]
        public void StoreConfig() => Client.Adapter.Call("StoreMotorConfig");

        /// <summary>
        /// Gets the current variables
        /// </summary>
        [SPICE3APICALL]
        public MotorVariables GetVariables() => Client.Adapter.Call<MotorVariables>("GetMotorVariables");

        /// <summary>
        /// Sets the in-memory variables to the specified parameter
        /// </summary>
        [SPICE3APICALL]
        public void SetVariables(MotorVariables mv) => Client.Adapter.Call("SetMotorVariables", mv);

        /// <summary>
        /// Loads the variables from a permanent, system-specific storage
        /// </summary>
        [SPICE3APICALL]
        public void LoadVariables() => Client.Adapter.Call("LoadMotorVariables");

        /// <summary>
        /// Stores the variables to a permanent, system-specific storage
        /// </summary>
        [SPICE3APICALL]
        public void StoreVariables() => Client.Adapter.Call("StoreMotorVariables");

        /// <summary>
        /// Reads the position of a single axis
        /// </summary>
        /// <param name="axis">The axis to read from</param>
        [SPICE3APICALL]
        public double ReadPosition(MotorAxis axis) => Client.Adapter.Call<double>("MotorReadPosition", axis);

        /// <summary>
        /// Get a value indicating whether a single axis is within it's configured soft limits, or not (IncCo only has hard limits).
        /// </summary>
        /// <param name="axis">The axis to read from</param>
        /// <remarks>
        /// This method will return <c>true</c>, if <see cref="P:MotorVariables.LimitsInHardware"/> is true. It's relative to the <see cref="P:MotorVariables.HomeInput"/>,
        /// so you have to <see cref="M:Home(MotorAxis)"/> first. If the axis is not recognized, <c>false</c> will be returned as well.
        /// </remarks>
        [SPICE3APICALL]
        public bool IsWithinSoftLimits(MotorAxis axis) => Client.Adapter.Call<bool>("MotorAxisIsWithinSoftLimits", axis);

        /// <summary>
        /// Get whether a single axis has an Alarm, or not
        /// </summary>
        /// <param name="axis">The axis to read from</param>
        [SPICE3APICALL]
        public bool HasAlarm(MotorAxis axis) => Client.Adapter.Call<bool>("MotorAxisHasAlarm", axis);

        /// <summary>
        /// Get whether a set of axes have an Alarm, or not
        /// </summary>
        /// <param name="axes">The axes to read from</param>
        /// <returns>a result for each requested axis in order of the provided parameter. Use Linq' Zip extension.</returns>
        [SPICE3APICALL]
        public bool[] HaveAlarm(MotorAxes axes) => Client.Adapter.Call<bool[]>("MotorAxesHaveAlarm", axes);

        /// <summary>
        /// Clear a single axis' Alarm
        /// </summary>
        /// <param name="axis">The axis to clear an Alarm on</param>
        /// <remarks>May throw if the Alarm persists, e.g. limit switch hit</remarks>
        [SPICE3APICALL]
        public void ClearAlarm(MotorAxis axis) => Client.Adapter.Call("MotorAxisClearAlarm", axis);

        /// <summary>
        /// Clear the Alarms of a set of axes
        /// </summary>
        /// <param name="axes">The axes to clear an Alarm on</param>
        /// <remarks>May throw if the Alarm persists, e.g. limit switch hit</remarks>
        [SPICE3APICALL]
        public void ClearAlarm(MotorAxes axes) => Client.Adapter.Call("MotorAxesClearAlarm", axes);

        /// <summary>
        /// Get whether a single axis has been homed yet, or not
        /// </summary>
        [SPICE3APICALL]
        public bool IsHomed(MotorAxis axis) => Client.Adapter.Call<bool>("MotorAxisIsHomed", axis);

        /// <summary>
        /// Get whether a set of axes have been homed yet, or not
        /// </summary>
        /// <returns>a result for each requested axis in order of the provided parameter. Use Linq' Zip extension.</returns>
        [SPICE3APICALL]
        public bool[] AreHomed(MotorAxes axes) => Client.Adapter.Call<bool[]>("MotorAxesAreHomed", axes);

        /// <summary>
        /// Clear a single axis' home
        /// </summary>
        /// <remarks>
        /// This method will reset the axis' home flag as well as its position (to 0).
        /// </remarks>
        [SPICE3APICALL]
        public void ClearHome(MotorAxis axis) => Client.Adapter.Call("MotorAxisClearHome", axis);

        /// <summary>
        /// Clear the home of a set of axes
        /// </summary>
        /// <remarks>
        /// This method will reset the axes' home flags as well as their positions (to 0).
        /// </remarks>
        [SPICE3APICALL]
        public void ClearHome(MotorAxes axes) => Client.Adapter.Call("MotorAxesClearHome", axes);

        /// <summary>
        /// Home a single axis and return its realigned position
        /// </summary>
        /// <param name="axis">The axis to home</param>
        /// <param name="input">The input signal to use for sensing the Home position</param>
        /// <param name="maxDistance">The maximum distance or arc length of travel before a timeout is triggered</param>
        /// <param name="async">Whether to return upon starting the asynchronous process, or after being finished</param>
        /// <param name="setOrigin">If true, this method will set the axis' position zero under the current home, otherwise it will not realign its zero but return the position home</param>
        /// <returns>The home position</returns>
        /// <remarks>
        /// This method will latch state variables up until the point, where the signal changed. State variables are usually Position, Velocity and Acceleration.<br/>
        /// If <paramref name="setOrigin"/> is true, it will set this position to zero, effectively moving the zero along its axis. If false, it will just return the position and not realign.<br/>
        /// the <paramref name="maxDistance"/> must be greater than 0, otherwise this method will return immediately with position 0 and an assertion error.
        /// </remarks>
        [SPICE3APICALL]
        public double Home(MotorAxis axis, HomeInput input, double maxDistance, bool async = false, bool setOrigin = true) =>
            Client.Adapter.Call<double>("MotorAxisHome", axis, input, maxDistance, async, setOrigin);

        /// <summary>
        /// Get whether a single axis is moving, or not
        /// </summary>
        /// <param name="axis">The axis to read from</param>
        [SPICE3APICALL]
        public bool IsMoving(MotorAxis axis) => Client.Adapter.Call<bool>("MotorAxisIsMoving", axis);

        /// <summary>
        /// Get whether a set of axes are moving, or not
        /// </summary>
        /// <param name="axes">The axes to read from</param>
        /// <returns>a result for each requested axis in order of the provided parameter. Use Linq' Zip extension.</returns>
        [SPICE3APICALL]
        public bool[] AreMoving(MotorAxes axes) => Client.Adapter.Call<bool[]>("MotorAxesAreMoving", axes);

        /// <summary>
        /// Gets the current moving direction of a single axis
        /// </summary>
        /// <param name="axis">The axis to read from</param>
        /// <remarks>
        /// This method will return <see cref="F:MovingDirection.Idle"/> if the requested axis is not moving.
        /// </remarks>
        [SPICE3APICALL]
        public MovingDirection MovingDirection(MotorAxis axis) => Client.Adapter.Call<MovingDirection>("MotorAxisMovingDirection", axis);

        /// <summary>
        /// Issues a command to move a single axis to a target position
        /// </summary>
        /// <param name="axis">The axis to move</param>
        /// <param name="target">The target position in physical units</param>
        [SPICE3APICALL]
        public void MoveAbs(MotorAxis axis, double target) => Client.Adapter.Call("MotorMoveAbs1D", axis, target);

        /// <summary>
        /// Issues a command to move the first two axes to a <see cref="OBNELIN.SPICE3.Utils.Point2D"/> target position.
        /// </summary>
        /// <param name="target">The target position in physical units</param>
        /// <remarks>
        /// You have to explicitly specify the type you want to use. This affects the overload the nuget client library calls.
        /// </remarks>
        [SPICE3APICALL]
        public void MoveAbs(Point2D target) => Client.Adapter.Call("MotorMoveAbs2D", target);

        /// <summary>
        /// Issues a command to move the first three axes to a <see cref="OBNELIN.SPICE3.Utils.Point3D"/> target position.
        /// </summary>
        /// <param name="target">The target position in physical units</param>
        /// <remarks>
        /// You have to explicitly specify the type you want to use. This affects the overload the nuget client library calls.
        /// </remarks>
        [SPICE3APICALL]
        public void MoveAbs(Point3D target) => Client.Adapter.Call("MotorMoveAbs3D", target);

        /// <summary>
        /// Issues a command to move the four axes to a <see cref="OBNELIN.SPICE3.Utils.Point4D"/> target position.
        /// </summary>
        /// <param name="target">The target position in physical units</param>
        /// <remarks>
        /// You have to explicitly specify the type you want to use. This affects the overload the nuget client library calls.
        /// </remarks>
        [SPICE3APICALL]
        public void MoveAbs(Point4D target) => Client.Adapter.Call("MotorMoveAbs4D", target);

        /// <summary>
        /// Issues a command to move a single axis some distance
        /// </summary>
        /// <param name="axis">The axis to move</param>
        /// <param name="target">The distance to move in physical units</param>
        [SPICE3APICALL]
        public void MoveRel(MotorAxis axis, double target) => Client.Adapter.Call("MotorMoveRel1D", axis, target);

        /// <summary>
        /// Issues a command to move the first two axes by a relative <see cref="OBNELIN.SPICE3.Utils.Point2D"/> relative target position.
        /// </summary>
        /// <param name="target">The target position in physical units</param>
        /// <remarks>
        /// You have to explicitly specify the type you want to use. This affects the overload the nuget client library calls.
        /// </remarks>
        [SPICE3APICALL]
        public void MoveRel(Point2D target) => Client.Adapter.Call("MotorMoveRel2D", target);

        /// <summary>
        /// Issues a command to move the first three axes by a relative <see cref="OBNELIN.SPICE3.Utils.Point3D"/> relative target position.
        /// </summary>
        /// <param name="target">The target position in physical units</param>
        /// <remarks>
        /// You have to explicitly specify the type you want to use. This affects the overload the nuget client library calls.
        /// </remarks>
        [SPICE3APICALL]
        public void MoveRel(Point3D target) => Client.Adapter.Call("MotorMoveRel3D", target);

        /// <summary>
        /// Issues a command to move the four axes by a relative <see cref="OBNELIN.SPICE3.Utils.Point4D"/> relative target position.
        /// </summary>
        /// <param name="target">The target position in physical units</param>
        /// <remarks>
        /// You have to explicitly specify the type you want to use. This affects the overload the nuget client library calls.
        /// </remarks>
        [SPICE3APICALL]
        public void MoveRel(Point4D target) => Client.Adapter.Call("MotorMoveRel4D", target);

        /// <summary>
        /// Issues a command to move a single axis at the configured velocity. Usually only used for scanners or rotational axes.
        /// </summary>
        /// <param name="axis">The axis to move</param>
        /// <remarks>
        /// This method is useful for jog controls, scanners, active motion control or infinite rotational axes.
        /// </remarks>
        [SPICE3APICALL]
        public void MoveAtVelocity(MotorAxis axis) => Client.Adapter.Call("MotorMoveAtVelocity", axis);

        /// <summary>
        /// Makes a single axis immediately stop any kind of movement.
        /// </summary>
        /// <param name="axis">the axis to stop</param>
        /// <remarks>
        /// This method may throw if the requested axis does not exist.
        /// </remarks>
        [SPICE3APICALL]
        public void Stop(MotorAxis axis) => Client.Adapter.Call("MotorAxisStop", axis);

        /// <summary>
        /// Makes a set of axes immediately stop any kind of movement.
        /// </summary>
        /// <param name="axes">the axes to stop</param>
        /// <remarks>
        /// This method may throw if a requested axis does not exist.
        /// </remarks>
        [SPICE3APICALL]
        public void Stop(MotorAxes axes) => Client.Adapter.Call("MotorAxesStop", axes);

        /// <summary>
        /// Waits until any axis has finished homing or timeout.
        /// </summary>
        /// <param name="axis">An axis that homed since the call or null, if no axis was reported.</param>
        /// <param name="timeout">Timeout in milliseconds, or null (default) for no timeout</param>
        [SPICE3APICALL]
        public bool WaitForHomeDone(out MotorAxis? axis, int? timeout = null)
        {
            // Blocks on the shared home-done event. A null timeout waits without a limit, and the
            // result tells whether an event arrived before the timeout.
            bool b = Client.Adapter._Events.HomeDoneEvent.WaitForEvent(out int? ax, timeout);
            // The event reports a plain int that may be null. A null value stays null after the
            // cast, and a number is taken as the MotorAxis with that value.
            axis = (MotorAxis?)ax;
            return b;
        }


        /// <summary>
        /// Waits until any axis has finished moving or timeout, e.g. Stop or Alarm.
        /// </summary>
        /// <param name="axis">An axis that moved since the call or null, if no axis was reported.</param>
        /// <param name="timeout">Timeout in milliseconds, or null (default) for no timeout</param>
        [SPICE3APICALL]
        public bool WaitForMoveDone(out MotorAxis? axis, int? timeout = null)
        {
            // Blocks on the shared move-done event. Any axis finishing a move, including through
            // Stop or an Alarm, ends the wait.
            bool b = Client.Adapter._Events.MoveDoneEvent.WaitForEvent(out int? ax, timeout);
            // A null value stays null. Any other value is cast to the MotorAxis with that number.
            axis = (MotorAxis?)ax;
            return b;
        }


        /// <summary>
        /// Waits until all specified axes have finished moving or timeout, e.g. Stop or Alarm.
        /// </summary>
        /// <remarks>This method may throw a TimeOutException</remarks>
        [SPICE3APICALL]
        public bool WaitForMoveDone(MotorAxes axes, int? timeout = null)
        {
            DateTime begin = DateTime.Now;
            // With a null timeout, end equals begin and is never used, because the remaining time
            // is only computed when timeout has a value.
            DateTime end = begin.AddMilliseconds(timeout ?? 0);
            // Bitmask of axes whose move-done event has arrived during this call. It starts empty,
            // so events that fired before the call are not counted.
            MotorAxes done = default;
            try
            {
                do
                {
                    // The remaining budget is end minus the time of the last event, so each wait
                    // gets only what is left of the overall timeout. For example, a 1000 ms
                    // timeout with the first event after 300 ms leaves about 700 ms for the next
                    // wait. Math.Max keeps it from going negative once the deadline has passed,
                    // and the cast to int truncates fractional milliseconds. A null timeout stays
                    // null, so every wait is unbounded. The parameter itself is overwritten, so
                    // later uses of timeout in this method see the remaining value, not the one
                    // passed in.
                    bool b = WaitForMoveDone(out MotorAxis? axis, timeout = timeout.HasValue ? (int?)Math.Max(0, (end.Subtract(begin)).TotalMilliseconds) : default);
                    if (b)
                    {
                        // A successful wait can still report no axis; such events are ignored and
                        // the loop waits again.
                        if (axis.HasValue)
                            done |= (MotorAxes)(1 << (int)axis);
                    }
                    else
                    {
                        // A single wait that ends without an event ends the whole call, and the
                        // axes collected so far are discarded.
                        return false;
                    }
                    // Restarting the clock here is what makes the next remaining time shrink.
                    // Without it, every wait would get the full original budget.
                    begin = DateTime.Now;
                } while ((done & axes) != axes);
                // Reached only when every requested axis has reported at least once. An empty set
                // passes after the first successful wait, because the do-while always waits once
                // before checking.
                return true;
            }
            catch (TimeoutException e)
            {
                // Rethrown with the expected and received axis sets so the caller can see which
                // axes never reported. The original exception is kept as the inner exception.
                throw new TimeoutException($"Could not receive all expected events after {timeout}ms. Expected: [ {axes} ], Actual: [ {done} ].", e);
            }
        }

        /// <summary>
        /// Interrupts any <see cref="M:WaitForHomeDone(out Nullable{MotorAxis}, Nullable{Int32})"/> call with
        /// a <see cref="T:InterruptedException"/>
        /// </summary>
        public void InterruptWaitForHomeDone()
        {
            // Wakes every thread currently blocked on the home-done event instead of waiting for a
            // homing event or the timeout.
            Client.Adapter._Events.HomeDoneEvent.InterruptWaitForEvent();
        }

        /// <summary>
        /// Interrupts any <see cref="M:WaitForMoveDone(out Nullable{MotorAxis}, Nullable{Int32})"/> call with
        /// a <see cref="T:InterruptedException"/>
        /// </summary>
        public void InterruptWaitForMoveDone()
        {
            // Also interrupts a set-based WaitForMoveDone, because that method waits on the same
            // event. The resulting exception is not a TimeoutException, so it is not wrapped
            // there.
            Client.Adapter._Events.MoveDoneEvent.InterruptWaitForEvent();
        }

        /// <summary>
        /// Registers a homing callback to be called when the homing process has finished
        /// </summary>
        /// <param name="action">The action to execute</param>
        public void RegisterHomeDoneCallback(Action<ClientAPI, int> action)
        {
            // The callback is raised from the home-done event and receives the client and the
            // reported value as an int.
            Client.Adapter._Events.HomeDoneEvent.RegisterEventCallback(action);
        }

        /// <summary>
        /// Unregisters a previously registered homing callback
        /// </summary>
        /// <param name="action">the action to unregister</param>
        public void UnregisterHomeDoneCallback(Action<ClientAPI, int> action)
        {
            // Pass the same delegate instance that was registered so that it can be matched and
            // removed.
            Client.Adapter._Events.HomeDoneEvent.UnregisterEventCallback(action);
        }

        /// <summary>
        /// Registers a motion callback to be called when a motion process has finished
        /// </summary>
        /// <param name="action">The action to execute</param>
        public void RegisterMoveDoneCallback(Action<ClientAPI, int> action)
        {
            // The callback fires for every move-done event, including moves ended by Stop or an
            // Alarm.
            Client.Adapter._Events.MoveDoneEvent.RegisterEventCallback(action);
        }

        /// <summary>
        /// Unregisters a previously registered motion callback
        /// </summary>
        /// <param name="action">the action to unregister</param>
        public void UnregisterMoveDoneCallback(Action<ClientAPI, int> action)
        {
            // Pass the same delegate instance that was registered so that it can be matched and
            // removed.
            Client.Adapter._Events.MoveDoneEvent.UnregisterEventCallback(action);
        }
    }
}
