/*
 * Validates commands against a fixed table that lists, for each CommandCode, the exact ordered
 * value types the command must carry, and converts commands that do not fit yet. A second,
 * text-keyed table covers acronym commands that are translated into current commands. The static
 * constructor fills two registries of converter methods once, by reflection, and nothing changes
 * them afterwards. ConvertAndValidate runs the matching pre converters, checks the command, and
 * runs post converters plus a final throwing check only if the command still fails.
 * ConvertLegacyCommand and ConvertObsoleteCommand build a new command from an older form; the
 * legacy path then passes its result through ConvertAndValidate.
 */
using OBNELIN.SPICE3.CommandConverter;
using OBNELIN.SPICE3.LegacyCommand;
using OBNELIN.SPICE3.Utils;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace OBNELIN.SPICE3
{
    /// <summary>Helper class that is responsible to validate and convert <see cref="Command"/> instances before sending them to the microcontroller.</summary>
    public static class CommandValidator
    {
        /// <summary>Registered pre converter methods per <see cref="CommandCode"/>.</summary>
        private static readonly Dictionary<CommandCode, List<MethodInfo>> _preConverters = new Dictionary<CommandCode, List<MethodInfo>>();

        /// <summary>Registered post converter methods per <see cref="CommandCode"/>.</summary>
        private static readonly Dictionary<CommandCode, List<MethodInfo>> _postConverters = new Dictionary<CommandCode, List<MethodInfo>>();

        /// <summary><see cref="CommandCode"/> + required <see cref="CommandValueType"/> mappings.</summary>
        internal static readonly Dictionary<CommandCode, List<CommandValueType>> _currentCommandArgumentMap = new Dictionary<CommandCode, List<CommandValueType>>()
        {
            // Process control commands
            { CommandCode.WAIT_USER, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.WAIT_MS, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.EXIT_LIST, new List<CommandValueType>() },
            { CommandCode.EXEC_SCRIPT, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.QUICK_EXECUTE, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.LIST_SYNC, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32 } },
            { CommandCode.SUSPEND, new List<CommandValueType>() },
            { CommandCode.GOTO_STANDALONE_LIST, new List<CommandValueType>() },
            { CommandCode.GOTO_LIST, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.SET_SYNC, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.MARK_TIME, new List<CommandValueType>() },
            { CommandCode.ADD_TIME, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },

            { CommandCode.MOVE_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double } },
            { CommandCode.MOVE_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double } },
            { CommandCode.MOVE_REL_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double } },
            { CommandCode.MOVE_REL_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double } },

            { CommandCode.ARC_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.ARC_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.ARC_REL_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.ARC_REL_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },

            { CommandCode.ELLIPSE_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.ELLIPSE_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.ELLIPSE_REL_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.ELLIPSE_REL_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },

            { CommandCode.ARC_THREE_POINTS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.Double } },

            { CommandCode.QUAD_BEZIER_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D } },
            { CommandCode.CUBIC_BEZIER_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D, CommandValueType.Double2D } },
            { CommandCode.QUAD_BEZIER_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D } },
            { CommandCode.CUBIC_BEZIER_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.Double3D } },
            { CommandCode.QUAD_BEZIER_REL_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D } },
            { CommandCode.CUBIC_BEZIER_REL_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D, CommandValueType.Double2D } },
            { CommandCode.QUAD_BEZIER_REL_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D } },
            { CommandCode.CUBIC_BEZIER_REL_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.Double3D } },

            { CommandCode.BITMAP_LINE_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D, CommandValueType.UInt16Array, CommandValueType.Int32 } },
            { CommandCode.BITMAP_LINE_REL_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D, CommandValueType.UInt16Array, CommandValueType.Int32 } },
            { CommandCode.BITMAP_LINE_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.UInt16Array, CommandValueType.Int32 } },
            { CommandCode.BITMAP_LINE_REL_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.UInt16Array, CommandValueType.Int32 } },

            { CommandCode.POINT_AND_SHOOT_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D, CommandValueType.UInt16Array, CommandValueType.DoubleArray, CommandValueType.Int32 } },
            { CommandCode.POINT_AND_SHOOT_REL_2D, new List<CommandValueType> { CommandValueType.Double2D, CommandValueType.Double2D, CommandValueType.UInt16Array, CommandValueType.DoubleArray, CommandValueType.Int32 } },
            { CommandCode.POINT_AND_SHOOT_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.UInt16Array, CommandValueType.DoubleArray, CommandValueType.Int32 } },
            { CommandCode.POINT_AND_SHOOT_REL_3D, new List<CommandValueType> { CommandValueType.Double3D, CommandValueType.Double3D, CommandValueType.UInt16Array, CommandValueType.DoubleArray, CommandValueType.Int32 } },

            { CommandCode.PATTERN_2D, new List<CommandValueType> { CommandValueType.DoubleArray, CommandValueType.Int32 } },
            { CommandCode.PATTERN_3D, new List<CommandValueType> { CommandValueType.DoubleArray, CommandValueType.Int32 } },

            { CommandCode.IO_WRITE_PORT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.UInt32 } },
            { CommandCode.IO_WRITE_PORTS, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.UInt32, CommandValueType.UInt32 } },
            { CommandCode.IO_SET_BITS, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32 } },
            { CommandCode.IO_WAIT_FOR_INPUT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.UInt32, CommandValueType.UInt32 } },
            { CommandCode.IO_READ_PORT, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.IO_CLEAR_BITS, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32 } },

            { CommandCode.SERIAL_WRITE_PORT1, new List<CommandValueType> { CommandValueType.UInt8Array } },
            { CommandCode.SERIAL_WRITE_PORT2, new List<CommandValueType> { CommandValueType.UInt8Array } },
            { CommandCode.SERIAL_QUERY_PORT1, new List<CommandValueType> { CommandValueType.UInt8Array, CommandValueType.UInt8Array } },
            { CommandCode.SERIAL_QUERY_PORT2, new List<CommandValueType> { CommandValueType.UInt8Array, CommandValueType.UInt8Array } },

            { CommandCode.MICRO_VECTOR_2D, new List<CommandValueType> { CommandValueType.Int32Array2D } },
            { CommandCode.MICRO_VECTOR_3D, new List<CommandValueType> { CommandValueType.Int32Array3D } },
            { CommandCode.POLYLINE_2D, new List<CommandValueType> { CommandValueType.DoubleArray2D } },
            { CommandCode.POLYLINE_3D, new List<CommandValueType> { CommandValueType.DoubleArray3D } },

            { CommandCode.SET_JUMP_SPEED, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_MARK_SPEED, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_SPEED_FACTOR, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Int32 } },
            { CommandCode.SET_LASER_OFF_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_LASER_ON_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_LASER_PREFIRE, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_LASER_DELAY_OFFSET, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_POLYGON_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.ENABLE_VARIABLE_JUMP_DELAY, new List<CommandValueType> { CommandValueType.Bool } },
            { CommandCode.SET_MIN_JUMP_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_MAX_JUMP_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_JUMP_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_MARK_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.ENABLE_VARIABLE_POLYGON_DELAY, new List<CommandValueType> { CommandValueType.Bool } },
            { CommandCode.SET_MIN_POLYGON_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_MAX_POLYGON_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.DELAY, new List<CommandValueType> { CommandValueType.Double } },

            { CommandCode.SET_LASER_CONFIG, new List<CommandValueType> { CommandValueType.UInt32 } },
            { CommandCode.SET_LASER_FLAGS, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.SET_LASER_PORT, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32 } },
            { CommandCode.SET_LASER_OUTPUT, new List<CommandValueType> { CommandValueType.UInt32 } },
            { CommandCode.SET_LASER_INPUT_MASK, new List<CommandValueType> { CommandValueType.UInt32 } },
            { CommandCode.SET_LASER_MODE, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.ENABLE_LASER, new List<CommandValueType> { CommandValueType.Bool } },
            { CommandCode.ENABLE_PILOT_LASER, new List<CommandValueType> { CommandValueType.Bool } },
            { CommandCode.SET_GATE_SIGNAL, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Int32 } },
            { CommandCode.SET_LM_SIGNAL, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Int32 } },
            { CommandCode.SET_FPK_SIGNAL, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Int32 } },
            { CommandCode.SET_PSET_SIGNAL, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Bool } },
            { CommandCode.LASER_ON, new List<CommandValueType>() },
            { CommandCode.LASER_OFF, new List<CommandValueType>() },
            { CommandCode.SET_CHANNEL_POWER, new List<CommandValueType> { CommandValueType.UInt16, CommandValueType.Double, CommandValueType.Int32 } },
            { CommandCode.SET_REG_TEMPERATURE, new List<CommandValueType> { CommandValueType.UInt16, CommandValueType.Int32 } },
            { CommandCode.LOAD_PSET, new List<CommandValueType> { CommandValueType.UInt16 } },
            { CommandCode.SET_SKY_WRITING, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Double } },
            { CommandCode.SET_ON_OFF_PATTERN, new List<CommandValueType> { CommandValueType.DoubleArray } },
            { CommandCode.SET_OFFSET, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.SET_TRANSFORMATION, new List<CommandValueType> { CommandValueType.DoubleArray, CommandValueType.DoubleArray } },
            { CommandCode.SET_OFFSET_3D, new List<CommandValueType> { CommandValueType.Double3D } },
            { CommandCode.LOAD_CORRECTION_TABLE, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32, CommandValueType.DoubleArray } },
            { CommandCode.SELECT_CORRECTION_TABLE, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.ENABLE_TRANSFORMATION, new List<CommandValueType> { CommandValueType.Bool } },
            { CommandCode.SET_SCALE, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.SET_SHEAR, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.SET_FIELD_CENTER, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.LASER_MARKER_TEST, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.LASER_MARKER, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32, CommandValueType.Int32 } },

            { CommandCode.START_MOTF, new List<CommandValueType>() },
            { CommandCode.SET_MOTF_SPEED_2D, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.SET_MOTF_SPEED_3D, new List<CommandValueType> { CommandValueType.Double3D } },
            { CommandCode.SELECT_MOTF_ENCODER, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Bool } },
            { CommandCode.CONFIGURE_MOTF, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Int32, CommandValueType.Int32, CommandValueType.Bool } },
            { CommandCode.WAIT_MOTF_DISTANCE, new List<CommandValueType> { CommandValueType.Double } },

            { CommandCode.SET_LASER_POWER, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SELECT_POWER_CHANNEL, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.SET_POWER_SIGNAL_PERIOD, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_POWER_SCALE, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_LASER_PERIOD, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_LASER_PULSE_WIDTH, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_FPK_WIDTH, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_STANDBY_PERIOD, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SET_STANDBY_PULSE_WIDTH, new List<CommandValueType> { CommandValueType.Double } },

            { CommandCode.JUMP_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.JUMP_REL_2D, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.JUMP_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D } },
            { CommandCode.JUMP_REL_3D, new List<CommandValueType> { CommandValueType.Double3D } },
            { CommandCode.MARK_ABS_2D, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.MARK_REL_2D, new List<CommandValueType> { CommandValueType.Double2D } },
            { CommandCode.MARK_ABS_3D, new List<CommandValueType> { CommandValueType.Double3D } },
            { CommandCode.MARK_REL_3D, new List<CommandValueType> { CommandValueType.Double3D } },
            { CommandCode.SET_FOCUS_OFFSET, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Bool } },
            { CommandCode.SET_FOCUS_OFFSET_REL, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Bool } },

            { CommandCode.GOTO_LABEL, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.CALL_LABEL, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.GOTO_LABEL_IF_PORT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.CALL_LABEL_IF_PORT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.GOTO_LABEL_IF_BIT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.CALL_LABEL_IF_BIT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.LIST_JUMP_ABS, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.LIST_JUMP_REL, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.LIST_JUMP_ABS_IF_PORT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.LIST_JUMP_REL_IF_PORT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.LIST_JUMP_ABS_IF_BIT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.LIST_JUMP_REL_IF_BIT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.COUNTER_LOAD_FROM_PORT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.COUNTER_COMPARE_MASK, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32 } },
            { CommandCode.COUNTER_ADD, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.COUNTER_SET, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.WAIT_INPUT, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32, CommandValueType.Int32 } },
            { CommandCode.WAIT_INPUT_TIMEOUT, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.COUNTER_RESET, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.COUNTER_INCREMENT, new List<CommandValueType> { CommandValueType.Int32 } },

            { CommandCode.NOOP, new List<CommandValueType>() },
            { CommandCode.LOOP_START, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.LOOP_BREAK, new List<CommandValueType>() },
            { CommandCode.LOOP_END, new List<CommandValueType> { CommandValueType.Int32 } },
            // The commands as the client library's CommandList writes them and the card reads them.
            { CommandCode.PROGRESS_ID, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.INCR_COUNTER, new List<CommandValueType> { CommandValueType.UInt32 } },
            { CommandCode.BOOLEAN_SET, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.INTEGER_SET, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32 } },
            { CommandCode.SIGNAL_SET, new List<CommandValueType> { CommandValueType.UInt32 } },
            { CommandCode.SIGNAL_RESET, new List<CommandValueType> { CommandValueType.UInt32 } },
            { CommandCode.SLEEP, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.WAIT_START, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.WAIT_SIGNAL, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32 } },
            { CommandCode.SET_POWER, new List<CommandValueType> { CommandValueType.UInt16, CommandValueType.Int32 } },
            { CommandCode.SET_POWER_CHANGE, new List<CommandValueType> { CommandValueType.UInt16, CommandValueType.Double, CommandValueType.Int32 } },
            { CommandCode.LASER_ON_PULSES, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Bool } },
            { CommandCode.SET_SIMMERPOWER, new List<CommandValueType> { CommandValueType.UInt16 } },
            { CommandCode.POWER_SCALE, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Int32 } },
            { CommandCode.VELDEPCOR_ENABLE, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Int32 } },
            { CommandCode.POWERCOR_ENABLE, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Int32 } },
            { CommandCode.POWERCAL_ENABLE, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Int32 } },
            { CommandCode.DASHED_LINE_ENABLE, new List<CommandValueType> { CommandValueType.Bool, CommandValueType.Double } },
            { CommandCode.SKYWRITING_MODE, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.SKYWRITING_MIN_COH, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SKYWRITING_ACCELERATION_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SKYWRITING_DECELERATION_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SKYWRITING_EXTENSION_TIME, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SKYWRITING_LASERON_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SKYWRITING_LASEROFF_DELAY, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SKYWRITING_MERGED_EXTENSIONS_MAX_COH, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SPEED_SCALE, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.MAGNIFICATION_SPEED, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.JUMP_LENGTH_LIMIT, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.EVALUATION_LEADTIME, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.HEAD_BIAS_SET, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32, CommandValueType.DoubleArr } },
            { CommandCode.HEADING_SCALE, new List<CommandValueType> { CommandValueType.Point3D } },
            { CommandCode.WOBBLE_ENABLE, new List<CommandValueType> { CommandValueType.Bool } },
            { CommandCode.WOBBLE_AMPLITUDE, new List<CommandValueType> { CommandValueType.Point2D } },
            { CommandCode.WOBBLE_FREQUENCY, new List<CommandValueType> { CommandValueType.Point2D } },
            { CommandCode.WOBBLE_PHASE, new List<CommandValueType> { CommandValueType.Point2D } },
            { CommandCode.MARK_ARC_ABS, new List<CommandValueType> { CommandValueType.Point2D, CommandValueType.Double } },
            { CommandCode.MARK_ARC_REL, new List<CommandValueType> { CommandValueType.Point2D, CommandValueType.Double } },
            { CommandCode.MARK_ARC_3D_ABS, new List<CommandValueType> { CommandValueType.Point3D, CommandValueType.Double } },
            { CommandCode.MARK_ARC_3D_REL, new List<CommandValueType> { CommandValueType.Point3D, CommandValueType.Double } },
            { CommandCode.MARK_ELLIPTIC_CURVE_ABS, new List<CommandValueType> { CommandValueType.Point2D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.MARK_ELLIPTIC_CURVE_REL, new List<CommandValueType> { CommandValueType.Point2D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.MARK_ELLIPTIC_CURVE_3D_ABS, new List<CommandValueType> { CommandValueType.Point3D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.MARK_ELLIPTIC_CURVE_3D_REL, new List<CommandValueType> { CommandValueType.Point3D, CommandValueType.Double, CommandValueType.Double, CommandValueType.Double } },
            { CommandCode.MARK_GENERAL_ELLIPSE, new List<CommandValueType> { CommandValueType.Point3D, CommandValueType.Point3D, CommandValueType.Point3D, CommandValueType.Double } },
            { CommandCode.MARK_JAS_ABS, new List<CommandValueType> { CommandValueType.DoubleArr, CommandValueType.Int32 } },
            { CommandCode.MARK_JAS_3D_ABS, new List<CommandValueType> { CommandValueType.DoubleArr, CommandValueType.Int32 } },
            { CommandCode.INTERNAL_ADD_POSITIONS_2D, new List<CommandValueType> { CommandValueType.Point2DArr } },
            { CommandCode.INTERNAL_ADD_POSITIONS_3D, new List<CommandValueType> { CommandValueType.Point3DArr } },
            { CommandCode.MAGNIFICATION_ABS, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Bool } },
            { CommandCode.MAGNIFICATION_REL, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Bool } },
            { CommandCode.MOTF_WAIT_PART, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Bool } },
            { CommandCode.MOTF_WAIT_DISTANCE, new List<CommandValueType> { CommandValueType.Double, CommandValueType.Int32, CommandValueType.Int32, CommandValueType.Bool } },
            { CommandCode.STOP_MOTF, new List<CommandValueType> { CommandValueType.Point2D } },
            { CommandCode.STOP_MOTF_3D, new List<CommandValueType> { CommandValueType.Point3D } },
            { CommandCode.MOTF_TILE_OFFSET, new List<CommandValueType> { CommandValueType.Double } },
            { CommandCode.SELECT_FONT, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.MARK_CHAR, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.MARK_COUNTER, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.CALL_LIST, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.BRANCH_LIST_COND, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.BRANCH_LIST_COND_FLAG, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.CALL_LIST_COND, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.CALL_LIST_COND_FLAG, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.EXIT_LIST_CONDITION, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Int32, CommandValueType.Bool, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.EXIT_LIST_FLAG, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.Bool } },
            { CommandCode.SWITCH, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Bool, CommandValueType.UInt32 } },
            { CommandCode.SWITCH_VALUE, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32 } },
            { CommandCode.CASE_GOTO_ABS, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.CASE_GOTO_REL, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.DEFAULT_GOTO_ABS, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.DEFAULT_GOTO_REL, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.CASE_BRANCH_LIST, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.CASE_CALL_LIST, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.Int32 } },
            { CommandCode.DEFAULT_BRANCH_LIST, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.DEFAULT_CALL_LIST, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.PERIPHERAL_ENHCMD, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.UInt32 } },
            { CommandCode.PERIPHERAL_PORT, new List<CommandValueType> { CommandValueType.UInt32, CommandValueType.UInt32, CommandValueType.UInt32 } },
            { CommandCode.PERIPHERAL_DAC, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32 } },
            { CommandCode.PERIPHERAL_TRACE_CFG, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32, CommandValueType.UInt32, CommandValueType.UInt32 } },
            { CommandCode.PERIPHERAL_TRACE_LABEL, new List<CommandValueType> { CommandValueType.Int32 } },
            { CommandCode.PERIPHERAL_SPI, new List<CommandValueType> { CommandValueType.Int32, CommandValueType.UInt32 } },
            { CommandCode.SERIAL_PORT_TRANSMIT, new List<CommandValueType> { CommandValueType.ByteArr } },
            { CommandCode.SERIAL_PORT_TRANSMIT_LINE, new List<CommandValueType> { CommandValueType.ByteArr } },
            { CommandCode.SERIAL_PORT_VERIFY_RESPONSE, new List<CommandValueType> { CommandValueType.ByteArr, CommandValueType.ByteArr } },
            { CommandCode.SERIAL_PORT_VERIFY_RESPONSE_LINE, new List<CommandValueType> { CommandValueType.ByteArr, CommandValueType.ByteArr } }
        };

        /// <summary>Obsolete (soon to be removed!) <see cref="CommandValueType"/> mappings for commands with a single letter acronym (e.g.: "x").</summary>
        internal static readonly Dictionary<string, List<CommandValueType>> _obsoleteCommandArgumentMap = new Dictionary<string, List<CommandValueType>>()
        {
            { "SKWE", new List<CommandValueType> { CommandValueType.Bool } },
        };

        /// <summary>
        /// Within constructor search for methods with <see cref="CommandPreConverterAttribute"/> and <see cref="CommandPostConverterAttribute"/> attribute
        /// and store the method for corresponding commands.
        /// </summary>
        static CommandValidator()
        {
            // Find command converters and cache them
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            {
                // Only concrete, non-generic classes whose namespace equals this exact string are
                // scanned. A converter declared in a nested namespace such as
                // "OBNELIN.SPICE3.CommandConverter.Extra", or in any other namespace, is never
                // registered and silently never runs.
                if (type.Namespace == "OBNELIN.SPICE3.CommandConverter" && type != null && type.IsClass && !type.IsAbstract && !type.IsArray && !type.IsEnum && !type.IsGenericType && !type.IsAbstract)
                {
                    // Any failure while inspecting or registering this type's methods is caught
                    // below and rethrown as one NotSupportedException. This covers both the
                    // signature checks and reflection errors.
                    try
                    {
                        // Only static methods are requested, public and non-public alike. Instance
                        // methods on a converter class are therefore never seen by the attribute
                        // scan below.
                        foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            // The signature rules apply only to methods that carry a pre or post
                            // converter attribute. Other static helpers in a converter class may
                            // have any signature. IsDefined is called with inherit set to true.
                            if (m.IsDefined(typeof(CommandPreConverterAttribute), true) || m.IsDefined(typeof(CommandPostConverterAttribute), true))
                            {
                                // The parameters are fetched once here and used by the parameter
                                // check two branches below.
                                var parameters = m.GetParameters();
                                if (!m.IsStatic)
                                {
                                    // Throwing here aborts the whole registration through the
                                    // catch below, so one bad converter makes the class unusable
                                    // rather than being skipped.
                                    throw new ArgumentException($"Error registering pre converter: Method={m} is not static!");
                                }
                                else if (parameters.Length != 1 || parameters[0].ParameterType != typeof(Command))
                                {
                                    // Exactly one parameter of exactly type Command is required,
                                    // because ConvertAndValidate calls each converter with a
                                    // one-element argument array holding the command. A parameter
                                    // typed as a base class or as RawCommand is rejected here.
                                    throw new ArgumentException($"Error registering pre converter: Method={m} has wrong parameters!");
                                }
                                else if (m.ReturnType != typeof(bool))
                                {
                                    // A bool return is required because ConvertAndValidate unboxes
                                    // the result with a (bool) cast. A true result also stops the
                                    // remaining converters for that code.
                                    throw new ArgumentException($"Error registering pre converter: Method={m} has wrong return type!");
                                }
                            }

                            // Every attribute instance on the method is looked at separately. A
                            // method carrying both a pre and a post attribute is added to both
                            // registries. If a method carries several attributes of one kind for
                            // different codes, it is listed under each of those codes.
                            foreach (var attr in m.GetCustomAttributes())
                            {
                                // The attribute is matched by exact type, so an attribute class
                                // derived from CommandPreConverterAttribute would pass IsDefined
                                // above but would not be registered here.
                                if (attr.GetType() == typeof(CommandPreConverterAttribute))
                                {
                                    // The cast is safe because of the exact type check just above.
                                    // The attribute's CommandCode is the registry key.
                                    var a = (CommandPreConverterAttribute)attr;
                                    // The list for a code is created on first use, so codes
                                    // without converters have no entry at all. ConvertAndValidate
                                    // therefore tests ContainsKey before indexing.
                                    if (!_preConverters.ContainsKey(a.CommandCode))
                                    {
                                        _preConverters.Add(a.CommandCode, new List<MethodInfo>());
                                    }
                                    // Converters are appended in the order reflection yields types
                                    // and methods. That order decides which converter for a code
                                    // gets the first chance to return true in ConvertAndValidate.
                                    _preConverters[a.CommandCode].Add(m);
                                }

                                // This is a separate if rather than an else, so one attribute
                                // instance is tested against both kinds; an instance can only
                                // match one of them.
                                if (attr.GetType() == typeof(CommandPostConverterAttribute))
                                {
                                    var a = (CommandPostConverterAttribute)attr;
                                    // The same lazy list creation applies to the post converter
                                    // registry.
                                    if (!_postConverters.ContainsKey(a.CommandCode))
                                    {
                                        _postConverters.Add(a.CommandCode, new List<MethodInfo>());
                                    }
                                    // The order of post converters for a code likewise follows
                                    // reflection order and decides which one wins in
                                    // ConvertAndValidate.
                                    _postConverters[a.CommandCode].Add(m);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is thrown from the static constructor, so C# surfaces it
                        // to every caller as a TypeInitializationException wrapping this one. The
                        // class then stays unusable for the rest of the application domain.
                        throw new NotSupportedException($"Unable to register command converter methods.", ex);
                    }
                }
            }
        }

        /// <summary>Check if the arguments of CommandCode= <paramref name="command"/> are conform to the implementation.</summary>
        internal static bool CheckCommand(Command command, bool throwOnError)
        {
            // A code with no entry in the argument table is invalid no matter which values the
            // command carries. An empty entry is different: it means the command must carry no
            // values at all.
            if (!_currentCommandArgumentMap.ContainsKey(command.CmdCode))
            {
                // In non-throwing mode every failure below returns false instead.
                // ConvertAndValidate uses this mode for its first probe.
                if (throwOnError)
                {
                    throw new ArgumentException($"CommandCode={command.CmdCode} not valid!");
                }
                else
                {
                    return false;
                }
            }

            // The reader walks the command's stored values in order. The using block disposes it
            // on every exit path, including the early returns and throws below.
            using (var reader = new CommandValueReader(command))
            {
                // Matching is positional: slot i of the table must match the i-th value exactly.
                // For MOVE_ABS_2D the values must be a Double2D followed by a Double; a Double
                // followed by a Double2D fails at position 0.
                for (int i = 0; i < _currentCommandArgumentMap[command.CmdCode].Count; i++)
                {
                    // HasNext is tested first, and the || short-circuits, so PeekType is never
                    // read once the values have run out. Too few values and a wrong type at a slot
                    // are both reported at the first bad position.
                    if (!reader.HasNext || reader.PeekType != _currentCommandArgumentMap[command.CmdCode][i])
                    {
                        if (throwOnError)
                        {
                            // The message names the expected type and either the actual type or
                            // "None" when the command ran out of values. For WAIT_MS with no
                            // values the message reads position 0, type Int32, but was None.
                            throw new ArgumentException($"Argument type mismatch for CommandCode={command.CmdCode}: Expected argument at position {i} (0-based) to be of type {_currentCommandArgumentMap[command.CmdCode][i]} but was {(reader.HasNext ? reader.PeekType.ToString() : "None")}");
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // The reader only advances after the slot has matched, so the next iteration
                    // peeks at the following value.
                    reader.SkipNext();
                }

                // Once every expected slot has matched, any remaining value makes the command
                // invalid. WAIT_MS carrying Int32, Int32 passes the loop and then fails here.
                if (reader.HasNext)
                {
                    if (throwOnError)
                    {
                        // Only the first surplus value is reported; more surplus values behind it
                        // are not counted.
                        throw new ArgumentException($"Too many arguments for CommandCode={command.CmdCode}: Extra argument is of type {reader.PeekType}");
                    }
                    else
                    {
                        return false;
                    }
                }

                // Success means the count and order of types match the table exactly. For a code
                // with an empty list, such as LASER_ON, that holds only when the command has no
                // values at all.
                return true;
            }
        }

        /// <summary>Check if the arguments of CommandCode= <paramref name="commandText"/> are conform to the implementation.</summary>
        private static bool CheckObsoleteCommand(string commandText, RawCommand command, bool throwOnError)
        {
            // The lookup uses the default string comparer, which is ordinal and case-sensitive.
            // "SKWE" is found, but "skwe" or " SKWE" is rejected here.
            if (!_obsoleteCommandArgumentMap.ContainsKey(commandText))
            {
                if (throwOnError)
                {
                    // The message labels the acronym text as a CommandCode even though it is a
                    // string key from the obsolete table.
                    throw new ArgumentException($"CommandCode={commandText} not valid!");
                }
                else
                {
                    return false;
                }
            }

            // The same positional walk as in CheckCommand follows, but against the text-keyed
            // table and over a RawCommand.
            var reader = new CommandValueReader(command);

            // The single SKWE entry expects exactly one Bool value.
            for (int i = 0; i < _obsoleteCommandArgumentMap[commandText].Count; i++)
            {
                // HasNext is tested before PeekType, so an empty RawCommand fails at position 0
                // and is reported as "None".
                if (!reader.HasNext || reader.PeekType != _obsoleteCommandArgumentMap[commandText][i])
                {
                    if (throwOnError)
                    {
                        throw new ArgumentException($"Expected argument at position {i} (0-based) to be of type {_obsoleteCommandArgumentMap[commandText][i]} but was {(reader.HasNext ? reader.PeekType.ToString() : "None")}");
                    }
                    else
                    {
                        return false;
                    }
                }

                // The reader moves on to the next value only after the slot has matched.
                reader.SkipNext();
            }

            // Extra values after the expected ones are rejected, just as in CheckCommand. SKWE
            // carrying Bool, Bool fails here.
            if (reader.HasNext)
            {
                if (throwOnError)
                {
                    throw new ArgumentException($"More arguments than expected. Extra argument is of type {reader.PeekType}");
                }
                else
                {
                    return false;
                }
            }

            // True is returned only when the text is known and its value types match the table
            // exactly.
            return true;
        }

        /// <summary>Return the number of integer values that are required for <paramref name="cc"/>.</summary>
        internal static int GetExpectedIValueCount(CommandCode cc)
        {
            // The table indexer below throws KeyNotFoundException for a code that is not in the
            // table, unlike CheckCommand, which reports unknown codes itself.
            int count = 0;

            for (int i = 0; i < _currentCommandArgumentMap[cc].Count; i++)
            {
                // Only slots that IsFloatingPoint rejects are counted here. GetExpectedDValueCount
                // counts exactly the complementary slots, so together the two methods account for
                // every slot once.
                if (!CommandValueReader.IsFloatingPoint(_currentCommandArgumentMap[cc][i]))
                {
                    // Bits 6 and 7 of the type's low byte hold the number of values minus one. A
                    // type whose byte value is 0x80 gives ((0x80 >> 6) & 3) + 1 = 3, and one with
                    // both bits clear gives 1. Array types go through the same formula and are not
                    // treated specially.
                    count += ((((byte)_currentCommandArgumentMap[cc][i]) >> 6) & 3) + 1;
                }
            }

            return count;
        }

        /// <summary>Return the number of floating point values that are required for <paramref name="cc"/>.</summary>
        internal static int GetExpectedDValueCount(CommandCode cc)
        {
            // This is the floating-point counterpart of GetExpectedIValueCount and likewise throws
            // for codes missing from the table.
            int count = 0;

            for (int i = 0; i < _currentCommandArgumentMap[cc].Count; i++)
            {
                // Slots counted here are exactly those GetExpectedIValueCount skips.
                if (CommandValueReader.IsFloatingPoint(_currentCommandArgumentMap[cc][i]))
                {
                    // The same bit-field formula applies: bits 6 and 7 plus one give the number of
                    // values per slot, e.g. 0x40 gives 2.
                    count += ((((byte)_currentCommandArgumentMap[cc][i]) >> 6) & 3) + 1;
                }
            }

            return count;
        }

        /// <summary>Validate <paramref name="command"/> and transform it to its new representation if necessary.</summary>
        public static bool ConvertAndValidate(Command command)
        {
            // This flag reports only whether some converter returned true; it says nothing about
            // whether the command ended up valid.
            bool wasConverted = false;

            // Pre converters run before any check, so they can rewrite a command that would
            // already pass validation.
            if (_preConverters.ContainsKey(command.CmdCode))
            {
                foreach (var c in _preConverters[command.CmdCode])
                {
                    // Converters are static, so the invoke target is null. The first converter
                    // that returns true ends the loop, and later converters for the code are
                    // skipped. An exception thrown inside a converter reaches the caller wrapped
                    // in TargetInvocationException.
                    if ((bool)c.Invoke(null, new object[] { command }))
                    {
                        wasConverted = true;
                        break;
                    }
                }
            }

            // The first check does not throw. If the command is already valid here, no post
            // converter runs and no exception can follow.
            if (!CheckCommand(command, false))
            {
                // CmdCode is read again at this point, so if a pre converter changed it, the post
                // converters registered for the new code are used.
                if (_postConverters.ContainsKey(command.CmdCode))
                {
                    foreach (var c in _postConverters[command.CmdCode])
                    {
                        // As with pre converters, the first post converter returning true stops
                        // the loop.
                        if ((bool)c.Invoke(null, new object[] { command }))
                        {
                            wasConverted = true;
                            break;
                        }
                    }
                }

                // This throwing check is the final gate. If neither kind of converter produced a
                // matching value list, the ArgumentException from CheckCommand propagates. Its
                // boolean result can be ignored because a normal return already means the command
                // is valid.
                CheckCommand(command, true);
            }

            // A command that was valid from the start and that no pre converter touched returns
            // false. A command that only a post converter could repair returns true.
            return wasConverted;
        }

        /// <summary>Convert legacy commands that are still supported for backward software compatibility reasons.</summary>
        internal static Command ConvertLegacyCommand(LegacyCommand.Command command)
        {
            // The legacy command's code selects the target layout. A code absent from the table
            // throws KeyNotFoundException from the dictionary indexer.
            List<CommandValueType> argTypes = _currentCommandArgumentMap[command.CmdCode];
            // These are separate read cursors into the legacy command's double values and integer
            // values. Each slot consumes from one of them in table order. For MOVE_ABS_2D,
            // Double2D takes doubles 0 and 1 and the Double slot takes double 2.
            int dCount = 0, iCount = 0;

            // The new command keeps the legacy code unchanged. Only its values are rebuilt, slot
            // by slot, below.
            var returnValue = new Command(command.CmdCode, 12); ;
            // Some legacy categories store several arrays together. The first array slot writes
            // all of them, and this flag makes later array slots of the same command add nothing.
            bool anyArrayTypeWasConverted = false;

            foreach (var argType in argTypes)
            {
                // Array slots are filled from dedicated legacy fields chosen by command category,
                // not from the double or integer cursors. The category flags are tested in this
                // order, and the first true one wins.
                if (CommandValueReader.IsArrayType(argType))
                {
                    // Point-and-shoot entries in the table have two array slots (UInt16Array, then
                    // DoubleArray). Both arrays are written at the first slot and the second slot
                    // is skipped.
                    if (command.IsPointAndShootCommand)
                    {
                        if (!anyArrayTypeWasConverted)
                        {
                            // Offset 0 and the stored count are passed instead of the whole array,
                            // so PowerCount and ExposureTimeCount decide how many elements are
                            // taken.
                            returnValue.Add(command.PaSCmd.PowerValues, 0, command.PaSCmd.PowerCount, true);
                            returnValue.Add(command.PaSCmd.ExposureTimes, 0, command.PaSCmd.ExposureTimeCount, true);
                            anyArrayTypeWasConverted = true;
                        }

                        // The continue skips the scalar branch; the array slot has no scalar
                        // counterpart to read.
                        continue;
                    }
                    else if (command.IsBitmapCommand)
                    {
                        // Bitmap entries have a single array slot, so no once-only flag is needed.
                        // The power values are limited by PowerCount as above.
                        returnValue.Add(command.BitmapCmd.PowerValues, 0, command.BitmapCmd.PowerCount, true);
                        continue;
                    }
                    else if (command.IsOnOffPattern)
                    {
                        // The whole pattern array is added for the single DoubleArray slot of
                        // SET_ON_OFF_PATTERN.
                        returnValue.Add(command.OnOffPattern, true);
                        continue;
                    }
                    else if (command.IsSerialPortCommand)
                    {
                        // Serial query entries have two UInt8Array slots. Message and expected
                        // response are both written at the first slot.
                        if (!anyArrayTypeWasConverted)
                        {
                            // A null or empty array is left out instead of being added empty.
                            // SERIAL_QUERY_PORT1 with an empty response then carries one array
                            // where two are expected, and the final ConvertAndValidate throws
                            // unless a converter fills the gap.
                            if (command.SPMessage != null && command.SPMessage.Length > 0)
                            {
                                returnValue.Add(command.SPMessage, true);  
                            }

                            if (command.SPGoodResponse != null && command.SPGoodResponse.Length > 0)
                            {
                                returnValue.Add(command.SPGoodResponse, true);
                            }

                            // The flag is set even when nothing was added, so the second array
                            // slot never retries.
                            anyArrayTypeWasConverted = true;
                        }

                        continue;
                    }
                    else if (command.IsTransformation)
                    {
                        if (!anyArrayTypeWasConverted)
                        {
                            // SET_TRANSFORMATION expects two DoubleArray slots. _A fills the first
                            // and _b the second, and both are written here at the first slot.
                            returnValue.Add(command.TransformCmd._A, true);
                            returnValue.Add(command.TransformCmd._b, true);
                            anyArrayTypeWasConverted = true;
                        }

                        continue;
                    }
                    else if (command.IsMicroVectorCommand)
                    {
                        // The micro vector position array fills the single array slot of the
                        // MICRO_VECTOR entries.
                        returnValue.Add(command.BitPositions, true);
                        continue;
                    }

                    // An array slot whose legacy command matches none of the categories above
                    // cannot be filled, so conversion stops here.
                    throw new NotSupportedException($"Converting {command.CmdCode} is not supported!");
                }
                else
                {
                    // These four properties of the slot type choose the read below: how many
                    // values, from which cursor, at what width, and whether signed or unsigned.
                    int dimensions = CommandValueReader.GetDimensions(argType);
                    int bytes = CommandValueReader.GetBytes(argType);
                    bool isSigned = CommandValueReader.IsValueType(argType);
                    bool isFloatingPoint = CommandValueReader.IsFloatingPoint(argType);
                    bool isUnsigned = CommandValueReader.IsUnsigned(argType);

                    // The dimension count decides how many values are read from one cursor for
                    // this slot, from one up to four.
                    switch (dimensions)
                    {
                        case 1:
                            if (isFloatingPoint)
                            {
                                // The value is read only if the legacy command holds one more
                                // double than already consumed. Otherwise the slot is left out
                                // silently, and the final ConvertAndValidate rejects the shortened
                                // command unless a converter supplies the value.
                                if (command.DIndex > (dCount + 0))
                                {
                                    // The post-increment moves the double cursor past the value
                                    // just read, so the next floating-point slot reads the
                                    // following double.
                                    command.Get(dCount++, out double x);
                                    returnValue.Add(x, true);
                                }
                            }
                            else
                            {
                                // The same guard applies to the integer cursor: nothing is read if
                                // the legacy integers are used up.
                                if (command.IIndex > (iCount + 0))
                                {
                                    // Integer legacy values are read as long and narrowed to the
                                    // slot's byte width.
                                    switch (bytes)
                                    {
                                        case 1:
                                            command.Get(iCount++, out long x1);
                                            if (isSigned)
                                            {
                                                // When IsValueType reports true for a one-byte type,
                                                // the value is truncated to a byte, e.g. 300 becomes
                                                // 44.
                                                returnValue.Add((byte)x1, true);
                                            }
                                            else
                                            {
                                                // Otherwise the one-byte slot becomes a bool. 0
                                                // gives false, and any other value, negative ones
                                                // included, gives true.
                                                returnValue.Add(x1 != 0, true);
                                            }
                                            break;
                                        case 2:
                                            command.Get(iCount++, out long x2);
                                            // Two-byte slots are cast to ushort or short depending
                                            // on IsUnsigned. In the default unchecked context
                                            // 70000 becomes 4464 as a ushort.
                                            if (isUnsigned)
                                            {
                                                returnValue.Add((ushort)x2, true);
                                            }
                                            else
                                            {
                                                returnValue.Add((short)x2, true);
                                            }
                                            break;
                                        case 4:
                                            command.Get(iCount++, out long x4);
                                            if (isUnsigned)
                                            {
                                                // Four-byte unsigned slots wrap negatives: -1
                                                // becomes 4294967295.
                                                returnValue.Add((uint)x4, true);
                                            }
                                            else
                                            {
                                                // Four-byte signed slots drop the high bits:
                                                // 3000000000 becomes -1294967296.
                                                returnValue.Add((int)x4, true);
                                            }
                                            break;
                                        case 8:
                                            command.Get(iCount++, out long x8);
                                            if (isUnsigned)
                                            {
                                                // Eight-byte unsigned slots reinterpret the long, so
                                                // -1 becomes 18446744073709551615. Signed eight-byte
                                                // slots keep the long as it is.
                                                returnValue.Add((ulong)x8, true);
                                            }
                                            else
                                            {
                                                returnValue.Add(x8, true);
                                            }
                                            break;
                                        default:
                                            // Widths other than 1, 2, 4 or 8 bytes cannot be
                                            // mapped to a .NET integer type here.
                                            throw new NotSupportedException($"Unexpected number of bytes {bytes}");
                                    }
                                }
                            }
                            break;
                        case 2:
                            if (isFloatingPoint)
                            {
                                // At least two unread doubles are required, meaning DIndex must
                                // exceed dCount + 1. With dCount at 0 and DIndex at 1, the pair is
                                // skipped and no double is consumed.
                                if (command.DIndex > (dCount + 1))
                                {
                                    command.Get(dCount++, out double x);
                                    command.Get(dCount++, out double y);
                                    // The pair is added as one two-dimensional value, matching a
                                    // Double2D slot, and the cursor has moved on by two.
                                    returnValue.Add(x, y, true);
                                }
                            }
                            else
                            {
                                // Integer pairs need two unread integers. They are always narrowed
                                // to int, whatever the slot's byte width or sign.
                                if (command.IIndex > (iCount + 1))
                                {
                                    command.Get(iCount++, out long x);
                                    command.Get(iCount++, out long y);
                                    returnValue.Add((int)x, (int)y, true);
                                }
                            }
                            break;
                        case 3:
                            if (isFloatingPoint)
                            {
                                // Three unread doubles are needed for a three-dimensional slot
                                // such as Double3D. Otherwise the slot is left out whole rather
                                // than partly filled.
                                if (command.DIndex > (dCount + 2))
                                {
                                    command.Get(dCount++, out double x);
                                    command.Get(dCount++, out double y);
                                    command.Get(dCount++, out double z);
                                    returnValue.Add(x, y, z, true);
                                }
                            }
                            else
                            {
                                // Integer triples are narrowed to int like the pairs above.
                                if (command.IIndex > (iCount + 2))
                                {
                                    command.Get(iCount++, out long x);
                                    command.Get(iCount++, out long y);
                                    command.Get(iCount++, out long z);
                                    returnValue.Add((int)x, (int)y, (int)z, true);
                                }
                            }
                            break;
                        case 4:
                            if (isFloatingPoint)
                            {
                                // Four-dimensional slots need four unread doubles, so DIndex must
                                // exceed dCount + 3.
                                if (command.DIndex > (dCount + 3))
                                {
                                    command.Get(dCount++, out double x);
                                    command.Get(dCount++, out double y);
                                    command.Get(dCount++, out double z);
                                    command.Get(dCount++, out double w);
                                    returnValue.Add(x, y, z, w, true);
                                }
                            }
                            else
                            {
                                // Integer quadruples are also narrowed to int regardless of the
                                // slot's width.
                                if (command.IIndex > (iCount + 3))
                                {
                                    command.Get(iCount++, out long x);
                                    command.Get(iCount++, out long y);
                                    command.Get(iCount++, out long z);
                                    command.Get(iCount++, out long w);
                                    returnValue.Add((int)x, (int)y, (int)z, (int)w, true);
                                }
                            }
                            break;
                        default:
                            // Slot types reporting more than four dimensions, or zero, cannot be
                            // converted.
                            throw new NotSupportedException($"{dimensions} dimensions are not supported");
                    }
                }
            }

            // The rebuilt command goes through the same converter and check pipeline as any other
            // command. It throws ArgumentException if it still does not match the table, and
            // converters may change returnValue in place. The boolean result is not needed.
            ConvertAndValidate(returnValue);

            // Reaching this line means the returned command passed the final check inside
            // ConvertAndValidate.
            return returnValue;
        }

        /// <summary>Convert deprecated command to new commands or if a "new" command is provided just validate it.</summary>
        internal static RawCommand ConvertObsoleteCommand(string commandText, RawCommand inCommand)
        {
            // Called in throwing mode, so an unknown acronym or wrong value list throws before any
            // conversion. The code below can assume SKWE carries exactly one Bool.
            CheckObsoleteCommand(commandText, inCommand, true);

            // The comparison is exact and case-sensitive, matching the table lookup in
            // CheckObsoleteCommand.
            if (commandText == "SKWE")
            {
                // The reader starts at the first value, which the check above guaranteed to be a
                // Bool.
                var reader = new CommandValueReader(inCommand);
                // The replacement code SKYWRITING_MODE expects a single Int32 in the current
                // table.
                var returnValue = new Command(CommandCode.SKYWRITING_MODE, 12);

                bool on = reader.AsBool;
                // The bool is mapped to an int, true to 1 and false to 0, which fills that single
                // Int32 slot. This result is not passed through ConvertAndValidate.
                returnValue.Add(on ? 1 : 0, true);

                // The new Command is handed back as a RawCommand to fit this method's return type.
                return returnValue;
            }

            // Reached only for an acronym that is in the obsolete table but has no conversion
            // branch above.
            throw new ArgumentException(commandText + " is not a valid command acronym.");
        }
    }
}
