/*
 * Static converters bring a Command's value list into the shape its command code expects, either
 * by appending default values or by switching to a related code. Attributes name the codes each
 * method serves, and one method may serve several. A false result always leaves the command
 * untouched: its values already fit, or it is not a shape the method handles. The methods read
 * values through GetValueCount or a CommandValueReader, and they change them only through Add,
 * ClearValues and CmdCode.
 */
using System;

namespace OBNELIN.SPICE3.CommandConverter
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
			int expectedIValueCount = CommandValidator.GetExpectedIValueCount(c.CmdCode);
			int valueCount = c.GetValueCount();
			// Acts only when the command holds exactly one value more than the expected integer
			// count, and then appends uint.MaxValue (4294967295). With an expected count of 2 and
			// 3 values present, a fourth value is added.
			if (expectedIValueCount + 1 != valueCount)
			{
				return false;
			}
			uint num = uint.MaxValue;
			c.Add(num, true);
			return true;
		}

		[CommandPostConverter(CommandCode.WOBBLE_AMPLITUDE)]
		[CommandPostConverter(CommandCode.WOBBLE_FREQUENCY)]
		private static bool ConvertWobble(Command c)
		{
			using (CommandValueReader commandValueReader = new CommandValueReader(c))
			{
				// A leading Point2D is left alone, and so is an empty list. A single leading
				// Double d is replaced by d, d, so 0.5 becomes 0.5, 0.5.
				if (commandValueReader.HasNext && commandValueReader.PeekType == CommandValueType.Point2D)
				{
					return false;
				}
				if (!commandValueReader.HasNext || commandValueReader.PeekType != CommandValueType.Double)
				{
					return false;
				}
				double asDouble = commandValueReader.AsDouble;
				c.ClearValues();
				c.Add(asDouble, asDouble, true);
				return true;
			}
		}

		[CommandPostConverter(CommandCode.LASER_ON_PULSES)]
		private static bool ConverLaserOnPulsesAttributes(Command c)
		{
			// Exactly one value gains true as a second value.
			if (c.GetValueCount() != 1)
			{
				return false;
			}
			c.Add(true, true);
			return true;
		}

		[CommandPreConverter(CommandCode.LASER_ON)]
		private static bool ConvertLaserOnPulses(Command c)
		{
			// A LASER_ON carrying exactly one value is renamed LASER_ON_PULSES, and its values are
			// kept.
			if (c.GetValueCount() != 1)
			{
				return false;
			}
			c.CmdCode = CommandCode.LASER_ON_PULSES;
			return true;
		}

		[CommandPreConverter(CommandCode.SET_POWER)]
		private static bool ConvertPowerChangeRate(Command c)
		{
			// A single value gains a trailing 1 and keeps the SET_POWER code. With more values, an
			// Int32 in second place leaves the command as it is. Any other second value makes it
			// SET_POWER_CHANGE with a trailing 1.
			if (c.GetValueCount() == 1)
			{
				c.Add(1, true);
				return true;
			}
			CommandValueReader commandValueReader = new CommandValueReader(c);
			commandValueReader.SkipNext();
			if (commandValueReader.PeekType == CommandValueType.Int32)
			{
				return false;
			}
			c.CmdCode = CommandCode.SET_POWER_CHANGE;
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.SET_POWER_CHANGE)]
		private static bool ConvertPowerChangeEngine(Command c)
		{
			// Three values count as complete, so two values become three.
			if (c.GetValueCount() == 3)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.EXIT_LIST)]
		private static bool ConvertExitListCondition(Command c)
		{
			// With no values it stays EXIT_LIST; with any values it becomes EXIT_LIST_CONDITION.
			if (c.GetValueCount() == 0)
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
			if (c.GetValueCount() < 3)
			{
				return false;
			}
			// MARK_BEZIER maps to MARK_BEZIER_CUBIC_ABS. Every other code reaching here maps to
			// MARK_BEZIER_CUBIC_REL.
			c.CmdCode = ((c.CmdCode != CommandCode.MARK_BEZIER) ? CommandCode.MARK_BEZIER_CUBIC_REL : CommandCode.MARK_BEZIER_CUBIC_ABS);
			return true;
		}

		[CommandPreConverter(CommandCode.MARK_BEZIER_3D_ABS)]
		[CommandPreConverter(CommandCode.MARK_BEZIER_3D_REL)]
		private static bool ConvertCubicBezier3D(Command c)
		{
			if (c.GetValueCount() < 3)
			{
				return false;
			}
			c.CmdCode = ((c.CmdCode != CommandCode.MARK_BEZIER_3D_ABS) ? CommandCode.MARK_BEZIER_CUBIC_3D_REL : CommandCode.MARK_BEZIER_CUBIC_3D_ABS);
			return true;
		}

		[CommandPreConverter(CommandCode.MARK_BMP)]
		[CommandPreConverter(CommandCode.MARK_BMP_REL)]
		[CommandPreConverter(CommandCode.MARK_BMP_3D_REL)]
		[CommandPreConverter(CommandCode.MARK_BMP_3D_ABS)]
		private static bool ConvertBmpPowerEngine(Command c)
		{
			// This and the converters down to POWER_SCALE share one rule. The complete count (4
			// here, 5 for the MARK_PAS codes, 2 for the rest) leaves the command as it is, and any
			// other count gets 1 appended.
			if (c.GetValueCount() == 4)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.MARK_PAS)]
		[CommandPreConverter(CommandCode.MARK_PAS_REL)]
		[CommandPreConverter(CommandCode.MARK_PAS_3D_REL)]
		[CommandPreConverter(CommandCode.MARK_PAS_3D_ABS)]
		private static bool ConvertPaSPowerEngine(Command c)
		{
			if (c.GetValueCount() == 5)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.MARK_JAS)]
		[CommandPreConverter(CommandCode.MARK_JAS_3D_ABS)]
		private static bool ConvertJaSPowerEngine(Command c)
		{
			if (c.GetValueCount() == 2)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.POWERCAL_ENABLE)]
		private static bool ConvertPowerCalEngine(Command c)
		{
			if (c.GetValueCount() == 2)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.POWERCOR_ENABLE)]
		private static bool ConvertPowerCorEngine(Command c)
		{
			if (c.GetValueCount() == 2)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.VELDEPCOR_ENABLE)]
		private static bool ConvertVelCorEngine(Command c)
		{
			if (c.GetValueCount() == 2)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.POWER_SCALE)]
		private static bool ConvertPowerScaleEngine(Command c)
		{
			if (c.GetValueCount() == 2)
			{
				return false;
			}
			c.Add(1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.WAIT_START)]
		private static bool ConvertWaitStart(Command c)
		{
			// One value counts as complete here, as six do for WAIT_INPUT; otherwise -1 is
			// appended.
			if (c.GetValueCount() == 1)
			{
				return false;
			}
			c.Add(-1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.WAIT_INPUT)]
		private static bool ConvertWaitForInput(Command c)
		{
			if (c.GetValueCount() == 6)
			{
				return false;
			}
			c.Add(-1, true);
			return true;
		}

		[CommandPreConverter(CommandCode.MOTF_WAIT_PART)]
		private static bool ConvertMotfWaitPart(Command c)
		{
			int valueCount;
			// Zero values get -1 and then true, and one value gets only true, so both reach two.
			if ((valueCount = c.GetValueCount()) == 2)
			{
				return false;
			}
			if (valueCount == 0)
			{
				c.Add(-1, true);
			}
			if (valueCount <= 1)
			{
				c.Add(true, true);
			}
			return true;
		}

		[CommandPreConverter(CommandCode.MOTF_WAIT_DISTANCE)]
		private static bool ConvertMotfWaitDistance(Command c)
		{
			int valueCount;
			if ((valueCount = c.GetValueCount()) == 4)
			{
				return false;
			}
			// Below three values -1 is added, and below four true is added. Two values therefore
			// become four, and three become four with true alone.
			if (valueCount < 3)
			{
				c.Add(-1, true);
			}
			if (valueCount < 4)
			{
				c.Add(true, true);
			}
			return true;
		}
	}
}
