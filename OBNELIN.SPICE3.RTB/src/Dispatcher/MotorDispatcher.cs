/*
 * Exposes motor control to remote clients as MessagePack RPC methods, each a thin call into
 * singleton managers. Motor configuration and process variables are loaded, stored, read and
 * replaced through MotorConfigManager and MotorVariableManager. Per-axis queries and moves go to
 * MotorManager or MotorSysOperations, and most of them refuse the Coordinated axis with an
 * ArgumentException. Multi-axis variants walk axis indices 0 to 3 and act on each axis whose bit
 * is set in the MotorAxes mask. Homing runs on a background task whose token source and task are
 * kept per axis in MotorManager, and a home-done event is raised when it ends.
 */
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.RTB.Communication;
using OBNELIN.SPICE3.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace OBNELIN.SPICE3.RTB.Dispatcher
{
    /// <summary>
    /// The class holds no fields; all state lives in the singletons, so every instance behaves the
    /// same.
    /// </summary>
    [MsgPackRpcServiceContract]
    public class MotorDispatcher
    {
        [MsgPackRpcMethod]
        public void LoadMotorVariables() {
            MotorVariableManager.Instance.LoadConfig();
        }

        [MsgPackRpcMethod]
        public void StoreMotorVariables() {
            MotorVariableManager.Instance.StoreConfig();
        }

        [MsgPackRpcMethod]
        public MotorVariables GetMotorVariables() {
            return MotorVariableManager.Instance.Config;
        }

        [MsgPackRpcMethod]
        public void SetMotorVariables(MotorVariables pv) {
            // Only assigns the manager's Config property; StoreMotorVariables is a separate call.
            MotorVariableManager.Instance.Config = pv;
        }

        [MsgPackRpcMethod]
        public void LoadMotorConfig() {
            MotorConfigManager.Instance.LoadConfig();
        }

        [MsgPackRpcMethod]
        public void StoreMotorConfig() {
            MotorConfigManager.Instance.StoreConfig();
        }

        [MsgPackRpcMethod]
        public MotorConfig GetMotorConfig() {
            return MotorConfigManager.Instance.Config;
        }

        [MsgPackRpcMethod]
        public void SetMotorConfig(MotorConfig pv) {
            MotorConfigManager.Instance.Config = pv;
        }

        [MsgPackRpcMethod]
        public bool MotorAxisIsMoving(MotorAxis axis) {
            return MotorSysOperations.Instance.IsMoving(axis);
        }

        [MsgPackRpcMethod]
        public bool[] MotorAxesAreMoving(MotorAxes axes) {
            // The result holds one entry per set bit, in ascending axis order, not one per axis.
            // For a mask with bits 0 and 2 set, the array has two entries, for axis 0 and then
            // axis 2. An empty mask yields an empty array.
            List<bool> result = new();
            for (MotorAxis axis = 0; (int)axis < 4; axis++) {
                // Bit n of the mask is matched to axis n by shifting 1 left by the axis index. For
                // example, axis 2 checks flag value 4.
                if (axes.HasFlag((MotorAxes)(1 << (int)axis)))
                    result.Add(MotorAxisIsMoving(axis));
            }
            return result.ToArray();
        }

        [MsgPackRpcMethod]
        public MovingDirection MotorAxisMovingDirection(MotorAxis axis) {
            return MotorSysOperations.Instance.MovingDirection(axis);
        }

        [MsgPackRpcMethod]
        public double MotorReadPosition(MotorAxis axis) {
            // The exception text calls Coordinated a virtual axis. This guard opens most
            // single-axis methods in this class, though MotorAxisIsMoving and
            // MotorAxisMovingDirection pass the axis on without it.
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            return MotorManager.Instance.ReadUserPosition(axis);
        }

        [MsgPackRpcMethod]
        public bool MotorAxisIsWithinSoftLimits(MotorAxis axis) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            return MotorManager.Instance.IsWithinSoftLimits(axis);
        }

        [MsgPackRpcMethod]
        public bool MotorAxisHasAlarm(MotorAxis axis) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            return MotorSysOperations.Instance.HasAlarm(axis);
        }

        [MsgPackRpcMethod]
        public bool[] MotorAxesHaveAlarm(MotorAxes axes) {
            List<bool> result = new();
            for (MotorAxis axis = 0; (int)axis < 4; axis++) {
                if (axes.HasFlag((MotorAxes)(1 << (int)axis)))
                    result.Add(MotorAxisHasAlarm(axis));
            }
            return result.ToArray();
        }

        [MsgPackRpcMethod]
        public void MotorAxisClearAlarm(MotorAxis axis) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            MotorSysOperations.Instance.ClearAlarm(axis);
        }

        [MsgPackRpcMethod]
        public void MotorAxesClearAlarm(MotorAxes axes) {
            // Unlike MotorAxesHaveAlarm, this loop calls MotorSysOperations directly rather than
            // the single-axis method, so the Coordinated guard is not applied per axis.
            // MotorAxesClearHome does the same with MotorManager.
            for (MotorAxis axis = 0; (int)axis < 4; axis++) {
                if (axes.HasFlag((MotorAxes)(1 << (int)axis)))
                    MotorSysOperations.Instance.ClearAlarm(axis);
            }
        }

        [MsgPackRpcMethod]
        public bool MotorAxisIsHomed(MotorAxis axis) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            return MotorManager.Instance.IsHomed(axis);
        }

        [MsgPackRpcMethod]
        public bool[] MotorAxesAreHomed(MotorAxes axes) {
            List<bool> result = new();
            for (MotorAxis axis = 0; (int)axis < 4; axis++) {
                if (axes.HasFlag((MotorAxes)(1 << (int)axis)))
                    result.Add(MotorAxisIsHomed(axis));
            }
            return result.ToArray();
        }

        [MsgPackRpcMethod]
        public void MotorAxisClearHome(MotorAxis axis) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            MotorManager.Instance.ClearHome(axis);
        }

        [MsgPackRpcMethod]
        public void MotorAxesClearHome(MotorAxes axes) {
            for (MotorAxis axis = 0; (int)axis < 4; axis++) {
                if (axes.HasFlag((MotorAxes)(1 << (int)axis)))
                    MotorManager.Instance.ClearHome(axis);
            }
        }

        /// <summary>
        /// With async false, the caller blocks until homing finishes and gets the value returned by
        /// MotorManager.Home. With async true, the method returns at once.
        /// </summary>
        [MsgPackRpcMethod]
        public double MotorAxisHome(MotorAxis axis, HomeInput input, double maxDistance, bool async, bool positionToZero) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            // A non-null token source marks a homing run on this axis; a second request is
            // refused while that run has not finished.
            if (MotorManager.Instance.HomingCts[(int)axis] != null && MotorManager.Instance.ActiveHoming[(int)axis]?.IsCompleted != true)
                throw new InvalidOperationException($"Homing for axis {axis} is already in progress.");

            // NaN stays the return value whenever the task has not yet assigned one. With async
            // this is normally the case, because the method returns without waiting.
            var result = double.NaN;
            // The new source is stored before Task.Run, so the lambda, which reads HomingCts at
            // run time, finds this run's token.
            MotorManager.Instance.HomingCts[(int)axis] = new CancellationTokenSource();
            // Clients learn that homing has ended, whatever its outcome, through the home-done event.
            MotorManager.Instance.ActiveHoming[(int)axis] = Task.Run(() =>
            {
                try
                {
                    // The lambda writes the captured local result, which is how the synchronous
                    // path gets Home's return value after Wait.
                    result = MotorManager.Instance.Home(axis, input, maxDistance, positionToZero, MotorManager.Instance.HomingCts[(int)axis].Token);
                }
                finally
                {
                    // Because the event is raised in a finally block, it also fires when Home
                    // throws or is cancelled through the token.
                    ChannelManager.Instance.EventManager.RaiseHomeDoneEvent(axis);
                }
            });
            if (!async)
                MotorManager.Instance.ActiveHoming[(int)axis].Wait();
            return result;
        }

        [MsgPackRpcMethod]
        public void MotorMoveAbs1D(MotorAxis axis, double target) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            // The third argument selects relative movement. It is false here and true in
            // MotorMoveRel1D, which otherwise passes the same arguments.
            MotorManager.Instance.Move1D(axis, target, false, true);
        }

        [MsgPackRpcMethod]
        public void MotorMoveAbs2D(Point2D target) {
            // Components not given by the caller stay at the zeros of Point4D.Zero. The first
            // argument of MoveAbsolute matches the number of components filled in, 2 here and 3
            // and 4 in the methods below.
            Point4D t = Point4D.Zero;
            t.X = target.X;
            t.Y = target.Y;
            MotorManager.Instance.MoveAbsolute(2, t);
        }

        [MsgPackRpcMethod]
        public void MotorMoveAbs3D(Point3D target) {
            Point4D t = Point4D.Zero;
            t.X = target.X;
            t.Y = target.Y;
            t.Z = target.Z;
            MotorManager.Instance.MoveAbsolute(3, t);
        }

        [MsgPackRpcMethod]
        public void MotorMoveAbs4D(Point4D target) {
            MotorManager.Instance.MoveAbsolute(4, target);
        }

        [MsgPackRpcMethod]
        public void MotorMoveRel1D(MotorAxis axis, double target) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            MotorManager.Instance.Move1D(axis, target, true, true);
        }

        [MsgPackRpcMethod]
        public void MotorMoveRel2D(Point2D target) {
            Point4D t = Point4D.Zero;
            t.X = target.X;
            t.Y = target.Y;
            // Uses the same two-component filling as MotorMoveAbs2D, but passes the result to
            // MoveRelative instead.
            MotorManager.Instance.MoveRelative(2, t);
        }

        [MsgPackRpcMethod]
        public void MotorMoveRel3D(Point3D target) {
            Point4D t = Point4D.Zero;
            t.X = target.X;
            t.Y = target.Y;
            t.Z = target.Z;
            MotorManager.Instance.MoveRelative(3, t);
        }

        [MsgPackRpcMethod]
        public void MotorMoveRel4D(Point4D target) {
            MotorManager.Instance.MoveRelative(4, target);
        }

        [MsgPackRpcMethod]
        public void MotorMoveAtVelocity(MotorAxis axis) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            MotorManager.Instance.MoveAtVelocity(axis, true);
        }

        [MsgPackRpcMethod]
        public void MotorAxisStop(MotorAxis axis) {
            if (axis == MotorAxis.Coordinated)
                throw new ArgumentException($"{axis} is a virtual axis.");

            MotorManager.Instance.Stop(axis);
        }

        [MsgPackRpcMethod]
        public void MotorAxesStop(MotorAxes axes) {
            // Calls MotorAxisStop rather than MotorManager directly, so each selected axis passes
            // through the Coordinated guard.
            for (MotorAxis axis = 0; (int)axis < 4; axis++) {
                if (axes.HasFlag((MotorAxes)(1 << (int)axis)))
                    MotorAxisStop(axis);
            }
        }
    }
}
