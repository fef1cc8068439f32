/*
 * Validates legacy commands against a fixed table of how many integer and double values each
 * command code must carry, and runs converter methods that can change a command before or after
 * that check. The static constructor finds converter methods by reflection once, on first use of
 * the class, and files them by command code in two lookup tables. TryConvertAndValidate ties the
 * parts together in a fixed order: pre-converters, a non-throwing CheckCommand, post-converters
 * only if that check failed, then a throwing CheckCommand. The three tables are filled only during
 * static construction and are only read afterwards.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using OBNELIN.SPICE3.CommandConverter;

namespace OBNELIN.SPICE3.LegacyCommand
{
    /// <summary>
    /// Being static, the converter registration below runs exactly once per application domain,
    /// before any member of this class is first used.
    /// </summary>
    internal static class CommandValidator
    {
        /// <summary>
        /// Converter methods run before the count check, keyed by the CommandCode named in their
        /// attribute. Each list keeps the order in which reflection enumerated the methods, and
        /// TryConvertAndValidate tries them in that order.
        /// </summary>
        private static readonly Dictionary<CommandCode, List<MethodInfo>> _preConverters = new Dictionary<CommandCode, List<MethodInfo>>();
        /// <summary>
        /// Converter methods tried only when a command fails its first count check, with the same
        /// keying and ordering as the pre-converter table.
        /// </summary>
        private static readonly Dictionary<CommandCode, List<MethodInfo>> _postConverters = new Dictionary<CommandCode, List<MethodInfo>>();

        /// <summary>
        ///     dictionary containing all commands and their needed amount of int and double values
        ///     syntax: &lt;CommandCode, &lt;needed numbers of IValues, needed numbers of DValues&gt; &gt; 
        /// </summary>  
        private static readonly Dictionary<CommandCode, Tuple<int, int>> _expectedArguments = new Dictionary<CommandCode, Tuple<int, int>>()
        {
            { CommandCode.DEFAULT_GOTO_REL                    , new Tuple<int, int>(1, 0) },
            { CommandCode.DEFAULT_GOTO_ABS                    , new Tuple<int, int>(1, 0) },
            { CommandCode.EXIT_LIST                           , new Tuple<int, int>(0, 0) },
            { CommandCode.EXIT_LIST_FLAG                      , new Tuple<int, int>(2, 0) },
            { CommandCode.EXIT_LIST_CONDITION                 , new Tuple<int, int>(5, 0) },
            { CommandCode.GOTO_STANDALONE_LIST                , new Tuple<int, int>(0, 0) },
            { CommandCode.SELECT_FONT                         , new Tuple<int, int>(1, 0) },
            { CommandCode.MARK_CHAR                           , new Tuple<int, int>(1, 0) },
            { CommandCode.MARK_TIME                           , new Tuple<int, int>(0, 0) },
            { CommandCode.MARK_COUNTER                        , new Tuple<int, int>(2, 0) },
            { CommandCode.MARK_ARC                            , new Tuple<int, int>(0, 3) },
            { CommandCode.MARK_ARC_3D_ABS                     , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_ARC_REL                        , new Tuple<int, int>(0, 3) },
            { CommandCode.MARK_ARC_3D_REL                     , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_ELLIPSE                        , new Tuple<int, int>(0, 5) },
            { CommandCode.MARK_ELLIPSE_3D_ABS                 , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_ELLIPSE_REL                    , new Tuple<int, int>(0, 5) },
            { CommandCode.MARK_ELLIPSE_3D_REL                 , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_ELLIPTIC_CURVE                 , new Tuple<int, int>(0, 5) },
            { CommandCode.MARK_ELLIPTIC_CURVE_3D_ABS          , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_ELLIPTIC_CURVE_REL             , new Tuple<int, int>(0, 5) },
            { CommandCode.MARK_ELLIPTIC_CURVE_3D_REL          , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_BEZIER                         , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_BEZIER_CUBIC                   , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_BEZIER_3D_ABS                  , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_BEZIER_CUBIC_3D_ABS            , new Tuple<int, int>(0, 9) },
            { CommandCode.MARK_BEZIER_REL                     , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_BEZIER_CUBIC_REL               , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_BEZIER_3D_REL                  , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_BEZIER_CUBIC_3D_REL            , new Tuple<int, int>(0, 9) },
            { CommandCode.MARK_BMP                            , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_BMP_REL                        , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_BMP_3D_ABS                     , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_BMP_3D_REL                     , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_PAS                            , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_PAS_REL                        , new Tuple<int, int>(0, 4) },
            { CommandCode.MARK_PAS_3D_ABS                     , new Tuple<int, int>(0, 6) },
            { CommandCode.MARK_PAS_3D_REL                     , new Tuple<int, int>(0, 6) },
            { CommandCode.PERIPHERAL_ENHCMD                   , new Tuple<int, int>(3, 0) },
            { CommandCode.PERIPHERAL_PORT                     , new Tuple<int, int>(3, 0) },
            { CommandCode.PERIPHERAL_DAC                      , new Tuple<int, int>(2, 0) },
            { CommandCode.PERIPHERAL_TRACE_CFG                , new Tuple<int, int>(4, 0) },
            { CommandCode.PERIPHERAL_TRACE_LABEL              , new Tuple<int, int>(1, 0) },
            { CommandCode.PERIPHERAL_SPI                      , new Tuple<int, int>(2, 0) },
            { CommandCode.SERIAL_PORT_TRANSMIT                , new Tuple<int, int>(0, 0) },
            { CommandCode.SERIAL_PORT_TRANSMIT_LINE           , new Tuple<int, int>(0, 0) },
            { CommandCode.SERIAL_PORT_VERIFY_RESPONSE         , new Tuple<int, int>(0, 0) },
            { CommandCode.SERIAL_PORT_VERIFY_RESPONSE_LINE    , new Tuple<int, int>(0, 0) },
            { CommandCode.INTERNAL_ADD_MICROVECTORS_CMD       , new Tuple<int, int>(0, 0) },
            { CommandCode.INTERNAL_ADD_MICROVECTORS_3D        , new Tuple<int, int>(0, 0) },
            { CommandCode.NOOP                                , new Tuple<int, int>(0, 0) },
            { CommandCode.LM_FREQUENCY                        , new Tuple<int, int>(0, 1) },
            { CommandCode.LM_WIDTH                            , new Tuple<int, int>(0, 1) },
            { CommandCode.JUMP_SPEED                          , new Tuple<int, int>(0, 1) },
            { CommandCode.MARK_SPEED                          , new Tuple<int, int>(0, 1) },
            { CommandCode.MAGNIFICATION_SPEED                 , new Tuple<int, int>(0, 1) },
            { CommandCode.JUMP_DELAY                          , new Tuple<int, int>(0, 1) },
            { CommandCode.VAR_JUMP_DELAY                      , new Tuple<int, int>(1, 0) },
            { CommandCode.JUMP_DELAY_MIN                      , new Tuple<int, int>(0, 1) },
            { CommandCode.JUMP_LENGTH_LIMIT                   , new Tuple<int, int>(0, 1) },
            { CommandCode.MARK_DELAY                          , new Tuple<int, int>(0, 1) },
            { CommandCode.POLY_DELAY                          , new Tuple<int, int>(0, 1) },
            { CommandCode.VAR_POLY_DELAY                      , new Tuple<int, int>(1, 0) },
            { CommandCode.LON_DELAY                           , new Tuple<int, int>(0, 1) },
            { CommandCode.LOFF_DELAY                          , new Tuple<int, int>(0, 1) },
            { CommandCode.EVALUATION_LEADTIME                 , new Tuple<int, int>(0, 1) },
            { CommandCode.INCR_COUNTER                        , new Tuple<int, int>(1, 0) },
            { CommandCode.BOOLEAN_SET                         , new Tuple<int, int>(2, 0) },
            { CommandCode.INTEGER_SET                         , new Tuple<int, int>(2, 0) },
            { CommandCode.PROGRESS_ID                         , new Tuple<int, int>(1, 0) },
            { CommandCode.ENABLE_PILOT                        , new Tuple<int, int>(1, 0) },
            { CommandCode.ARM_LASER                           , new Tuple<int, int>(1, 0) },
            { CommandCode.VELDEPCOR_ENABLE                    , new Tuple<int, int>(1, 0) },
            { CommandCode.POWERCOR_ENABLE                     , new Tuple<int, int>(1, 0) },
            { CommandCode.POWERCAL_ENABLE                     , new Tuple<int, int>(1, 0) },
            { CommandCode.LASER_ON_PULSES                     , new Tuple<int, int>(2, 0) },
            { CommandCode.LASER_ON                            , new Tuple<int, int>(0, 0) },
            { CommandCode.LASER_OFF                           , new Tuple<int, int>(0, 0) },
            { CommandCode.SET_POWER_CHANGE                    , new Tuple<int, int>(1, 1) },
            { CommandCode.SET_POWER                           , new Tuple<int, int>(1, 0) },
            { CommandCode.SET_SIMMERPOWER                     , new Tuple<int, int>(1, 0) },
            { CommandCode.DASHED_LINE_ENABLE                  , new Tuple<int, int>(1, 1) },
            { CommandCode.DASHED_LINE_PATTERN                 , new Tuple<int, int>(0, 0) },
            { CommandCode.SCALING_FACTOR                      , new Tuple<int, int>(0, 2) },
            { CommandCode.TRANSFORMATION                      , new Tuple<int, int>(0, 0) },
            { CommandCode.FCORR_SELECT_CORRECTION             , new Tuple<int, int>(2, 0) },
            { CommandCode.WOBBLE_ENABLE                       , new Tuple<int, int>(1, 0) },
            { CommandCode.WOBBLE_AMPLITUDE                    , new Tuple<int, int>(0, 2) },
            { CommandCode.WOBBLE_FREQUENCY                    , new Tuple<int, int>(0, 2) },
            { CommandCode.WOBBLE_PHASE                        , new Tuple<int, int>(0, 2) },
            { CommandCode.WAIT_START                          , new Tuple<int, int>(1, 0) },
            { CommandCode.WAIT_INPUT                          , new Tuple<int, int>(6, 0) },
            { CommandCode.START_MOTF                          , new Tuple<int, int>(0, 0) },
            { CommandCode.MOTF_JUMP_CMD                       , new Tuple<int, int>(0, 2) },
            { CommandCode.STOP_MOTF_3D                        , new Tuple<int, int>(0, 3) },
            { CommandCode.MOTF_WAIT_PART                      , new Tuple<int, int>(1, 0) },
            { CommandCode.MOTF_WAIT_DISTANCE                  , new Tuple<int, int>(2, 1) },
            { CommandCode.SLEEP                               , new Tuple<int, int>(0, 1) },
            { CommandCode.SKYWRITING_MODE                     , new Tuple<int, int>(1, 0) },
            { CommandCode.SKYWRITING_MIN_COH                  , new Tuple<int, int>(0, 1) },
            { CommandCode.JUMP_CMD                            , new Tuple<int, int>(0, 2) },
            { CommandCode.JUMP_REL                            , new Tuple<int, int>(0, 2) },
            { CommandCode.JUMP_3D_ABS                         , new Tuple<int, int>(0, 3) },
            { CommandCode.JUMP_3D_REL                         , new Tuple<int, int>(0, 3) },
            { CommandCode.MARK_CMD                            , new Tuple<int, int>(0, 2) },
            { CommandCode.MARK_REL                            , new Tuple<int, int>(0, 2) },
            { CommandCode.MARK_3D_ABS                         , new Tuple<int, int>(0, 3) },
            { CommandCode.MARK_3D_REL                         , new Tuple<int, int>(0, 3) },
            { CommandCode.MAGNIFICATION_ABS                   , new Tuple<int, int>(1, 1) },
            { CommandCode.MAGNIFICATION_REL                   , new Tuple<int, int>(1, 1) },
            { CommandCode.BRANCH_ABS                          , new Tuple<int, int>(1, 0) },
            { CommandCode.BRANCH_REL                          , new Tuple<int, int>(1, 0) },
            { CommandCode.BRANCH_ABS_COND                     , new Tuple<int, int>(6, 0) },
            { CommandCode.BRANCH_REL_COND                     , new Tuple<int, int>(6, 0) },
            { CommandCode.BRANCH_ABS_COND_FLAG                , new Tuple<int, int>(3, 0) },
            { CommandCode.BRANCH_REL_COND_FLAG                , new Tuple<int, int>(3, 0) },
            { CommandCode.CALL_LIST                           , new Tuple<int, int>(1, 0) },
            { CommandCode.BRANCH_LIST                         , new Tuple<int, int>(1, 0) },
            { CommandCode.CALL_LIST_COND                      , new Tuple<int, int>(6, 0) },
            { CommandCode.BRANCH_LIST_COND                    , new Tuple<int, int>(6, 0) },
            { CommandCode.CALL_LIST_COND_FLAG                 , new Tuple<int, int>(3, 0) },
            { CommandCode.BRANCH_LIST_COND_FLAG               , new Tuple<int, int>(3, 0) },
            { CommandCode.SWITCH                              , new Tuple<int, int>(3, 0) },
            { CommandCode.SWITCH_VALUE                        , new Tuple<int, int>(2, 0) },
            { CommandCode.CASE_CALL_LIST                      , new Tuple<int, int>(2, 0) },
            { CommandCode.CASE_BRANCH_LIST                    , new Tuple<int, int>(2, 0) },
            { CommandCode.CASE_GOTO_ABS                       , new Tuple<int, int>(2, 0) },
            { CommandCode.CASE_GOTO_REL                       , new Tuple<int, int>(2, 0) },
            { CommandCode.DEFAULT_CALL_LIST                   , new Tuple<int, int>(1, 0) },
            { CommandCode.DEFAULT_BRANCH_LIST                 , new Tuple<int, int>(1, 0) },
            { CommandCode.LOOP_START                          , new Tuple<int, int>(2, 0) },
            { CommandCode.LOOP_BREAK                          , new Tuple<int, int>(0, 0) },
            { CommandCode.LOOP_END                            , new Tuple<int, int>(1, 0) },
        };

        /// <summary>
        /// Builds both converter tables. Any exception inside the per-type block, including the
        /// signature errors thrown below, is rewrapped as NotSupportedException. Because this is a
        /// static constructor, the runtime reports that as a TypeInitializationException on first
        /// access, and the class stays unusable afterwards.
        /// </summary>
        static CommandValidator()
        {
            // Only the assembly that contains this class is searched, so converters defined in any
            // other assembly are never registered.
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (Type type in types)
            {
                // Restricts the scan to concrete, non-generic classes whose namespace equals this
                // exact string. A converter class in any other namespace is skipped silently
                // rather than rejected.
                if (type.Namespace == "OBNELIN.SPICE3.LegacyCommand.CommandConverter" && type != null && type.IsClass && !type.IsAbstract && !type.IsArray && !type.IsEnum && !type.IsGenericType && !type.IsAbstract)
                {
                    try
                    {
                        // Public and non-public static methods of the class are enumerated, and
                        // each one is inspected for the converter attributes.
                        MethodInfo[] methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                        foreach (MethodInfo method in methods)
                        {
                            // A method with either attribute must match the shape
                            // TryConvertAndValidate relies on: static, a single Command parameter
                            // and a bool return. The invoker passes exactly one argument and casts
                            // the result to bool. A single mismatch aborts registration of all
                            // converters.
                            if (method.IsDefined(typeof(CommandPreConverterAttribute), true) || method.IsDefined(typeof(CommandPostConverterAttribute), true))
                            {
                                ParameterInfo[] parameters = method.GetParameters();
                                if (!method.IsStatic)
                                {
                                    throw new ArgumentException(string.Format("Error registering pre converter: Method={0} is not static!", method));
                                }
                                if (parameters.Length != 1 || parameters[0].ParameterType != typeof(Command))
                                {
                                    throw new ArgumentException(string.Format("Error registering pre converter: Method={0} has wrong parameters!", method));
                                }
                                if (method.ReturnType != typeof(bool))
                                {
                                    throw new ArgumentException(string.Format("Error registering pre converter: Method={0} has wrong return type!", method));
                                }
                            }

                            // Each matching attribute instance adds the method once under its own
                            // CommandCode. A method marked as both pre- and post-converter
                            // therefore appears in both tables, and one that carries several
                            // attributes is filed under each code. Only attributes whose runtime
                            // type equals the attribute class exactly are filed here.
                            foreach (System.Attribute attr in method.GetCustomAttributes())
                            {
                                if (attr.GetType() == typeof(CommandPreConverterAttribute))
                                {
                                    CommandPreConverterAttribute preAttr = (CommandPreConverterAttribute)attr;
                                    // Lists are created on demand, so only codes with at least one
                                    // converter get a key. The ContainsKey tests in
                                    // TryConvertAndValidate depend on this.
                                    if (!_preConverters.ContainsKey(preAttr.CommandCode))
                                    {
                                        _preConverters.Add(preAttr.CommandCode, new List<MethodInfo>());
                                    }
                                    _preConverters[preAttr.CommandCode].Add(method);
                                }
                                if (attr.GetType() == typeof(CommandPostConverterAttribute))
                                {
                                    CommandPostConverterAttribute postAttr = (CommandPostConverterAttribute)attr;
                                    if (!_postConverters.ContainsKey(postAttr.CommandCode))
                                    {
                                        _postConverters.Add(postAttr.CommandCode, new List<MethodInfo>());
                                    }
                                    _postConverters[postAttr.CommandCode].Add(method);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new NotSupportedException("Unable to register command converter methods.", e);
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the command's code is in the table and that its integer and double value
        /// counts equal the expected ones exactly, so extra values fail just like missing ones.
        /// With throwOnError false, the first failing test returns false; with true, it throws an
        /// ArgumentException that describes that test. Example: MARK_ARC expects (0, 3), so IIndex
        /// 0 with DIndex 2 passes the integer test and fails the double test.
        /// </summary>
        internal static bool CheckCommand(Command command, bool throwOnError)
        {
            // The code test must come first because the dictionary indexer lookups below would
            // throw KeyNotFoundException for an unknown code.
            if (!_expectedArguments.ContainsKey(command.CmdCode))
            {
                if(!throwOnError)
                    return false;

                throw new System.ArgumentException(String.Format("CommandCode={0} not valid!", command.CmdCode));
            }

            if (command.IIndex != _expectedArguments[command.CmdCode].Item1)
            {
                if (!throwOnError)
                    return false;

                // The arguments are ordered expected count, actual count, code, while the message
                // text uses them as {0}, {2}, {1}. Keep the positions aligned when editing either
                // part.
                throw new System.ArgumentException(String.Format("Expected {0} integer values for command {2} but got {1}!",
                    _expectedArguments[command.CmdCode].Item1, command.IIndex, command.CmdCode));
            }

            if (command.DIndex != _expectedArguments[command.CmdCode].Item2)
            {
                if (!throwOnError)
                    return false;

                throw new System.ArgumentException(String.Format("Expected {0} double values for command {2} but got {1}!", 
                    _expectedArguments[command.CmdCode].Item2, command.DIndex, command.CmdCode));
            }

            return true;
        }

        /// <summary>
        /// Returns the integer count the table demands for cc. The dictionary indexer throws
        /// KeyNotFoundException for a code absent from the table, so callers should pass only codes
        /// that CheckCommand accepts.
        /// </summary>
        internal static int GetExpectedIValueCount(CommandCode cc)
        {
            return _expectedArguments[cc].Item1;
        }

        /// <summary>
        /// Same lookup for the double count, with the same KeyNotFoundException for unknown codes.
        /// </summary>
        internal static int GetExpectedDValueCount(CommandCode cc)
        {
            return _expectedArguments[cc].Item2;
        }

        /// converts a command that is not using CommandCodes but string commands
        internal static Command ConvertObsoleteCommand(string commandText, Command inCommand)
        {
            // Only the acronym "SKWE" is recognised. Any other text, including null, falls through
            // to the ArgumentException at the end. The result is a new Command, and inCommand is
            // only read for its I0 value.
            if (commandText == "SKWE")
            {
                // SKYWRITING_MODE (enable = 0 for disable, 1 for enable)
                Command cmd = new Command(CommandCode.SKYWRITING_MODE);
                // Any nonzero I0 counts as enabled, so the new command carries exactly 0 or 1. For
                // example, I0 = 5 and I0 = -1 both become 1, and only 0 stays 0.
                bool enabled = inCommand.I0 == 0 ? false : true;
                // The cast to long picks the integer overload of Add, which matches the table's
                // SKYWRITING_MODE entry of one integer and no double values.
                cmd.Add((long)(enabled ? 1 : 0));
                return cmd;
            }

            throw new System.ArgumentException(commandText + " is not a valid command acronym.");
        }

        /// <summary>
        /// Returns true when any pre- or post-converter reported that it handled the command, and
        /// false when none did. It throws ArgumentException if the command still fails the count
        /// check after post-conversion. Every converter receives the same Command instance, so the
        /// checks after them see whatever the converters changed.
        /// </summary>
        public static bool TryConvertAndValidate(Command command)
        {
            bool needsConverting = false;

            // Pre-converters run even when the command is already valid. The first one that
            // returns true ends the loop, so later converters for the same code are skipped.
            if (_preConverters.ContainsKey(command.CmdCode))
            {
                foreach (MethodInfo method in _preConverters[command.CmdCode])
                {
                    // Invoke gets a null target because registered converters are static. An
                    // exception thrown inside a converter arrives wrapped in
                    // TargetInvocationException.
                    if ((bool)method.Invoke(null, new object[] { command }))
                    {
                        needsConverting = true;
                        break;
                    }
                }
            }

            // This check does not throw, so a failing command gets a chance at post-conversion
            // before any error is raised.
            if (!CommandValidator.CheckCommand(command, false))
            {
                // An unknown command code also reaches this branch, and post-converters registered
                // for that code still run before the final check.
                if (_postConverters.ContainsKey(command.CmdCode))
                {
                    foreach (MethodInfo method in _postConverters[command.CmdCode])
                    {
                        // As with pre-converters, the first post-converter that returns true stops
                        // the loop.
                        if ((bool)method.Invoke(null, new object[] { command }))
                        {
                            needsConverting = true;
                            break;
                        }
                    }
                }

                // The throwing check means a command that no post-converter repaired leaves via
                // ArgumentException. Reaching the return below therefore guarantees that the
                // command passes CheckCommand.
                CommandValidator.CheckCommand(command, true);
            }

            // needsConverting can be true even when the first check passed, because it also
            // reflects the pre-converters.
            return needsConverting;
        }
    }
}
