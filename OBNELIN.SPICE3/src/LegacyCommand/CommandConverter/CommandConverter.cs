/*
 * Converters for a Command that keeps doubles and integers apart, counted by DIndex and IIndex.
 * Each method is tagged with its codes. A false result leaves the command untouched; a true result
 * follows an appended value or a renamed code.
 */
using OBNELIN.SPICE3.CommandConverter;

namespace OBNELIN.SPICE3.LegacyCommand.CommandConverter
{
	internal class CommandConverter
	{
		[CommandPostConverter(CommandCode.BRANCH_ABS_COND)]
		[CommandPostConverter(CommandCode.BRANCH_REL_COND)]
		[CommandPostConverter(CommandCode.CALL_LIST_COND)]
		[CommandPostConverter(CommandCode.BRANCH_LIST_COND)]
		[CommandPostConverter(CommandCode.SWITCH)]
		[CommandPostConverter(CommandCode.EXIT_LIST_CONDITION)]
		private static bool ConvertConditionCommands(Command c)
		{
			int expectedDValueCount = CommandValidator.GetExpectedDValueCount(c.CmdCode);
			int expectedIValueCount = CommandValidator.GetExpectedIValueCount(c.CmdCode);
			// The doubles must match the expected count, and the integers must be one short of
			// theirs. The missing integer is uint.MaxValue widened to long, so with an expected
			// count of 3 and IIndex 2, a third integer is added.
			if (c.DIndex != expectedDValueCount)
			{
				return false;
			}
			if (c.IIndex + 1 != expectedIValueCount)
			{
				return false;
			}
			uint num = uint.MaxValue;
			c.Add((long)num);
			return true;
		}

		[CommandPostConverter(CommandCode.WOBBLE_AMPLITUDE)]
		[CommandPostConverter(CommandCode.WOBBLE_FREQUENCY)]
		private static bool ConvertWobble(Command c)
		{
			int expectedDValueCount = CommandValidator.GetExpectedDValueCount(c.CmdCode);
			// One double is duplicated by appending D0.
			if (c.DIndex != 1)
			{
				return false;
			}
			c.Add(c.D0);
			return true;
		}

		[CommandPostConverter(CommandCode.LASER_ON_PULSES)]
		private static bool ConverLaserOnPulsesAttributes(Command c)
		{
			int expectedDValueCount = CommandValidator.GetExpectedDValueCount(c.CmdCode);
			// One integer gains 1 as a second integer.
			if (c.IIndex != 1)
			{
				return false;
			}
			c.Add(1L);
			return true;
		}

		[CommandPreConverter(CommandCode.LASER_ON)]
		private static bool ConvertLaserOnPulses(Command c)
		{
			if (c.IIndex != 1)
			{
				return false;
			}
			c.CmdCode = CommandCode.LASER_ON_PULSES;
			return true;
		}

		[CommandPreConverter(CommandCode.SET_POWER)]
		private static bool ConvertPowerChangeRate(Command c)
		{
			// Exactly one double switches the code to SET_POWER_CHANGE and adds nothing.
			if (c.DIndex != 1)
			{
				return false;
			}
			c.CmdCode = CommandCode.SET_POWER_CHANGE;
			return true;
		}

		[CommandPreConverter(CommandCode.EXIT_LIST)]
		private static bool ConvertExitListCondition(Command c)
		{
			if (c.IIndex == 0)
			{
				return false;
			}
			c.CmdCode = CommandCode.EXIT_LIST_CONDITION;
			return true;
		}

		[CommandPreConverter(CommandCode.MARK_BEZIER)]
		[CommandPreConverter(CommandCode.MARK_BEZIER_REL)]
		private static bool ConvertCubicBezier2D(Command c)
		{
			// The switch to the cubic codes needs at least 5 doubles here and 7 in the 3D
			// converter below.
			if (c.DIndex < 5)
			{
				return false;
			}
			c.CmdCode = ((c.CmdCode != CommandCode.MARK_BEZIER) ? CommandCode.MARK_BEZIER_CUBIC_REL : CommandCode.MARK_BEZIER_CUBIC_ABS);
			return true;
		}

		[CommandPreConverter(CommandCode.MARK_BEZIER_3D_ABS)]
		[CommandPreConverter(CommandCode.MARK_BEZIER_3D_REL)]
		private static bool ConvertCubicBezier3D(Command c)
		{
			if (c.DIndex < 7)
			{
				return false;
			}
			c.CmdCode = ((c.CmdCode != CommandCode.MARK_BEZIER_3D_ABS) ? CommandCode.MARK_BEZIER_CUBIC_3D_REL : CommandCode.MARK_BEZIER_CUBIC_3D_ABS);
			return true;
		}

		[CommandPreConverter(CommandCode.WAIT_START)]
		private static bool ConvertWaitStart(Command c)
		{
			// This and the two MOTF converters append -1 unless IIndex is already 1 (2 for
			// MOTF_WAIT_DISTANCE).
			if (c.IIndex == 1)
			{
				return false;
			}
			c.Add(-1L);
			return true;
		}

		[CommandPreConverter(CommandCode.MOTF_WAIT_PART)]
		private static bool ConvertMOTFWaitPart(Command c)
		{
			if (c.IIndex == 1)
			{
				return false;
			}
			c.Add(-1L);
			return true;
		}

		[CommandPreConverter(CommandCode.MOTF_WAIT_DISTANCE)]
		private static bool ConvertMOTFWaitDistance(Command c)
		{
			if (c.IIndex == 2)
			{
				return false;
			}
			c.Add(-1L);
			return true;
		}
	}
}
