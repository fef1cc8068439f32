using System;
using System.IO;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver
{
	/// <summary>
	/// Provides access to the sys-files of the stepper motor axes. Positions, velocities and
	/// accelerations are given in units and converted to steps with
	/// <see cref="Controller.StepsPerUnit"/>.
	/// </summary>
	public sealed class MotorSysOperations : SysOperations, IDisposable
	{
		/// <summary>
		/// Status bits of one axis in the motor_status sys-file.
		/// </summary>
		private const uint MOTOR_STATUS_MOVING = 1 << 0;
		private const uint MOTOR_STATUS_NEGATIVE = 1 << 1;
		private const uint MOTOR_STATUS_ALARM = 1 << 2;
		private const uint MOTOR_STATUS_HOMED = 1 << 3;

		private SysFile _sysStatus;
		private SysFile _sysPosition;
		private SysFile _sysCommand;
		private SysFile _sysTarget;
		private SysFile _sysExecute;
		private SysFile _sysStop;
		private SysFile _sysClearAlarm;
		private SysFile _sysClearHome;
		private SysFile _sysZeroing;
		private SysFile _sysDisableLimit;
		private SysFile _sysMinimumVelocity;
		private SysFile _sysStepWidth;
		private SysFile _sysEstopAcceleration;

		/// <summary>
		/// Returns a singleton instance.
		/// </summary>
		public static MotorSysOperations Instance { get; } = new MotorSysOperations();

		private MotorSysOperations()
		{
		}

		public override void Init(string sysFilePath)
		{
			_sysStatus = new SysFile(sysFilePath, "motor_status", FileAccess.Read, 2048);
			_sysPosition = new SysFile(sysFilePath, "motor_position", FileAccess.Read, 2048);
			_sysCommand = new SysFile(sysFilePath, "motor_command", FileAccess.ReadWrite, 2048);
			_sysTarget = new SysFile(sysFilePath, "motor_target", FileAccess.ReadWrite, 2048);
			_sysExecute = new SysFile(sysFilePath, "motor_execute", FileAccess.Write, 2048);
			_sysStop = new SysFile(sysFilePath, "motor_stop", FileAccess.Write, 2048);
			_sysClearAlarm = new SysFile(sysFilePath, "motor_clear_alarm", FileAccess.Write, 2048);
			_sysClearHome = new SysFile(sysFilePath, "motor_clear_home", FileAccess.Write, 2048);
			_sysZeroing = new SysFile(sysFilePath, "motor_zeroing", FileAccess.ReadWrite, 2048);
			_sysDisableLimit = new SysFile(sysFilePath, "motor_disable_limit", FileAccess.ReadWrite, 2048);
			_sysMinimumVelocity = new SysFile(sysFilePath, "motor_min_velocity", FileAccess.ReadWrite, 2048);
			_sysStepWidth = new SysFile(sysFilePath, "motor_step_width", FileAccess.ReadWrite, 2048);
			_sysEstopAcceleration = new SysFile(sysFilePath, "motor_estop_acceleration", FileAccess.ReadWrite, 2048);
		}

		/// <summary>
		/// Stops every axis and clears its command, alarm and zeroing.
		/// </summary>
		public override void ResetToDefaults()
		{
			for (MotorAxis axis = MotorAxis.M0; axis <= MotorAxis.M3; axis++)
			{
				Stop(axis);
				SetCommand(axis, default(MotorAxisCommand));
				ClearAlarm(axis);
				EnableZeroing(axis, false);
			}
		}

		private static double stepsPerUnit(MotorAxis axis) => Controller.Instance.StepsPerUnit[(int)axis];

		private static int toSteps(MotorAxis axis, double units, string name)
			=> FastMath.RoundToIntChecked(units * stepsPerUnit(axis), -(1 << 23), (1 << 23) - 1, name);

		private uint readStatus(MotorAxis axis) => _sysStatus.ReadHex32((int)axis);

		public bool IsMoving(MotorAxis axis) => (readStatus(axis) & MOTOR_STATUS_MOVING) != 0;

		public bool HasAlarm(MotorAxis axis) => (readStatus(axis) & MOTOR_STATUS_ALARM) != 0;

		/// <summary>
		/// Returns whether the axis latched a home sensor edge since the last <see cref="ClearHome"/>.
		/// </summary>
		public bool IsHomed(MotorAxis axis) => (readStatus(axis) & MOTOR_STATUS_HOMED) != 0;

		public MovingDirection MovingDirection(MotorAxis axis)
		{
			uint status = readStatus(axis);
			if ((status & MOTOR_STATUS_MOVING) == 0)
			{
				return SPICE3.MovingDirection.NotMoving;
			}

			return (status & MOTOR_STATUS_NEGATIVE) != 0 ? SPICE3.MovingDirection.Negative : SPICE3.MovingDirection.Positive;
		}

		/// <summary>
		/// Reads the current position of the axis; the sys-file holds the step counter and the
		/// counter latched at the last home sensor edge.
		/// </summary>
		public MotorAxisState GetCurrent(MotorAxis axis)
		{
			return new MotorAxisState { Position = int.Parse(_sysPosition.ReadItem((int)axis, 0)) / stepsPerUnit(axis) };
		}

		/// <summary>
		/// Reads the position latched at the last home sensor edge.
		/// </summary>
		public double GetSensorPosition(MotorAxis axis)
		{
			return int.Parse(_sysPosition.ReadItem((int)axis, 1)) / stepsPerUnit(axis);
		}

		/// <summary>
		/// Sets the command and the target of an axis: the absolute or relative target position,
		/// or for <see cref="MotorAxisCommand.Go"/> the direction by its sign. The movement starts
		/// with <see cref="Execute"/>.
		/// </summary>
		public void SetTarget(MotorAxis axis, MotorAxisCommand command, double target, double minVelocity, double velocity, double acceleration)
		{
			_sysTarget.Write("{0} {1} {2} {3} {4}", (int)axis, toSteps(axis, target, "motor target"),
				toSteps(axis, minVelocity, "motor minimum velocity"), toSteps(axis, velocity, "motor velocity"),
				toSteps(axis, acceleration, "motor acceleration"));
			SetCommand(axis, command);
		}

		public void SetCommand(MotorAxis axis, MotorAxisCommand command) => _sysCommand.Write((int)axis, (uint)command);

		public void Execute(MotorAxis axis) => _sysExecute.Write((int)axis, true);

		public void Stop(MotorAxis axis) => _sysStop.Write((int)axis, true);

		public void ClearAlarm(MotorAxis axis) => _sysClearAlarm.Write((int)axis, true);

		public void ClearHome(MotorAxis axis) => _sysClearHome.Write((int)axis, true);

		/// <summary>
		/// When enabled, the step counter is set to zero at the next home sensor edge.
		/// </summary>
		public void EnableZeroing(MotorAxis axis, bool enable) => _sysZeroing.Write((int)axis, enable);

		public void DisableLimit(MotorAxis axis, bool disable) => _sysDisableLimit.Write((int)axis, disable);

		public void SetMinimumVelocity(MotorAxis axis, double velocity)
			=> _sysMinimumVelocity.Write((int)axis, toSteps(axis, velocity, "motor minimum velocity"));

		public void SetEstopAcceleration(MotorAxis axis, double acceleration)
			=> _sysEstopAcceleration.Write((int)axis, toSteps(axis, acceleration, "motor e-stop acceleration"));

		/// <summary>
		/// Sets the width of a step pulse in µs, written in system clock cycles.
		/// </summary>
		public void SetStepWidth(MotorAxis axis, double stepWidth)
			=> _sysStepWidth.Write((int)axis, Controller.Instance.ConvertToNativeTime(stepWidth));

		/// <summary>
		/// The SysFile handles are not released here.
		/// </summary>
		public void Dispose() { }
	}

	/// <summary>
	/// Current state of a motor axis.
	/// </summary>
	public struct MotorAxisState
	{
		/// <summary>
		/// Position in units.
		/// </summary>
		public double Position;
	}
}
