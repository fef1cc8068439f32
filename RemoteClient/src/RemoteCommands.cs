using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteClient
{
    internal class RemoteClientCommand
    {
        internal enum CommandType
        {
            local,
            remote,
            @event,
            unknown
        }

        /// <summary>
        /// Every outgoing value list ends with this marker, which the server treats as the end of
        /// the line.
        /// </summary>
        internal const string _parameterEOL = "eol";

        private string _name;

        #region dynamic part of the command

        private string[] _values = Array.Empty<string>();

        /// <summary>
        /// Gets or sets the name of the command.
        /// </summary>
        public string Name
        {
            get => _name;
            // Names are stored lowercase, so later comparisons never depend on the case the user
            // typed. A null name throws here.
            set => _name = value.ToLower();
        }

        /// <summary>
        /// Gets or sets the values of the command.
        /// </summary>
        internal string[] Values
        {
            get => _values;
            // Adds "eol" unless the list already ends with it, compared without case; e.g. ["a"]
            // becomes ["a","eol"], and [] becomes ["eol"].
            set
            {
                _values = value;
                if (_values.Length == 0 || !_values[_values.Length - 1].Equals(_parameterEOL, StringComparison.OrdinalIgnoreCase))
                {
                    List<string> l = new List<string>(_values);
                    l.Add(_parameterEOL);
                    _values = l.ToArray();
                }
            }
        }

        #endregion

        #region static part of the command

        /// <summary>
        /// Gets or sets the parameter list of the command.
        /// </summary>
        public string[] Parameter { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Gets or sets the optional parameter list of the command.
        /// </summary>
        public string[] OptionallyParameter { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Gets or sets the named parameter list starting at array index. EOL has to follow the named parameters afterwards
        /// </summary>
        public int NamedParameter { get; internal set; } = -1;

        /// <summary>
        /// Gets or sets the remark for the command. (For help only)
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// Gets or sets the sample parameters for this command (for help only).
        /// </summary>
        internal string[] Sample { get; set; } = Array.Empty<string>();



        /// <summary>
        /// Gets or sets the type of this command.
        /// </summary>
        internal CommandType Type { get; set; } = CommandType.remote;

        /// <summary>
        /// Gets or sets the callback.
        /// </summary>
        internal Action<RemoteClientCommand> Call { get; set; }
        #endregion

        /// <summary>
        /// Extracts the named parameters out of array.
        /// </summary>
        /// <returns>Named parameters as tuple(last key, key, value) including keys without value - call with null to get all lost values</returns>
        internal (string, string, string)[] GetNamedParameter(string key)
        {
            // Reads key/value pairs from NamedParameter up to but not including the final "eol".
            // Pairs whose key matches are not returned; they only set the first tuple item of the
            // pairs after them.
            List<(string, string, string)> list = new List<(string, string, string)>();
            string lastKeyWithValue = string.Empty;
            // With NamedParameter at -1, Values[-1] throws; callers must check for named
            // parameters first.
            for (int i = NamedParameter; i < Values.Length - 1; i += 2)
            {
                string keyName = Values[i];
                string keyValue = Values[i + 1];

                if (!string.IsNullOrEmpty(key) && keyName.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    lastKeyWithValue = keyValue;
                    continue;
                }

                list.Add((lastKeyWithValue, keyName, keyValue));
            }

            return list.ToArray();
        }

        internal bool IsCommand(string commandToCheck)
        {
            if (Name.Equals(commandToCheck, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        internal bool IsExit => Name.Equals("exit", StringComparison.OrdinalIgnoreCase);

        internal bool IsConnect => Name.Equals("connect", StringComparison.OrdinalIgnoreCase);

        internal bool IsDisConnect => Name.Equals("disconnect", StringComparison.OrdinalIgnoreCase);

        internal bool IsValid => IsKnownCommand && IsParamCountValid;

        internal bool IsKnownCommand => Type != CommandType.unknown;

        /// <summary>
        /// Values includes the trailing "eol", so these counts assume Parameter also lists it.
        /// </summary>
        internal bool IsParamCountValid
        {
            get
            {
                if (NamedParameter == -1)
                {
                    // count parameter and values must be equal
                    if (OptionallyParameter.Length == 0)
                    {
                        return Parameter.Length == Values.Length;
                    }

                    // count of values must be higher then parameter and smaller then parameter + optional
                    return (Values.Length >= Parameter.Length && !(Values.Length > (Parameter.Length + OptionallyParameter.Length)));
                }

                // rest of the parameters must be divideable by 2
                int rest = (Values.Length - 1 - NamedParameter);
                return (rest % 2) == 0;
            }
        }

        internal string ErrorMessage
        {
            get
            {
                string sb = string.Empty;

                if (IsKnownCommand)
                {
                    if (!IsParamCountValid)
                    {
                        if (NamedParameter < 0)
                        {
                            sb = string.Format("Command '{0}' needs {1} current length = {2}. ", Name, Parameter.Length, Values.Length);
                            sb += "\nParameter\n";
                            for (int i = 0; i < Parameter.Length; i++)
                            {
                                string p = Values.Length > i ? Values[i] : "?";
                                sb += Parameter[i] + " = " + p + "\n";
                            }
                        }
                        else
                        {
                            sb = "Command '" + Name + "' wrong number of arguments!\nCurrent parameter:\n ";

                            if (NamedParameter > 0)
                            {
                                sb += "Parameter:\n";
                                for (int i = 0; i < NamedParameter; i++)
                                {
                                    string p = Values.Length > i ? Values[i] : "?";
                                    // Assumes Parameter has at least NamedParameter entries; a
                                    // shorter array throws IndexOutOfRangeException.
                                    sb += Parameter[i] + " = " + p + "\n";
                                }
                            }

                            sb += "\nName,Value tuple:\n";

                            for (int i = NamedParameter; i < Values.Length; i += 2)
                            {
                                string key = Values.Length > i ? Values[i] : "?";
                                string value = Values.Length > (i + 1) ? Values[i + 1] : "?";
                                sb += key + " = " + value + "\n";
                            }
                        }
                    }
                }
                else
                {
                    sb = "Command '" + Name + "' is unknown!";
                }

                return sb;
            }
        }

        /// <summary>
        /// Used to search help text; only the exact name check ignores case, and the Contains
        /// checks expect a lowercase search term.
        /// </summary>
        internal bool ContainsString(string search)
        {
            bool ret = IsCommand(search);
            if (ret)
            {
                return ret;
            }

            ret = Name.ToLower().Contains(search);
            if (ret)
            {
                return ret;
            }

            if (!string.IsNullOrEmpty(Remark))
            {
                ret = Remark.ToLower().Contains(search);
                if (ret)
                {
                    return ret;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the name and the values in a string.
        /// </summary>
        internal string ToString()
        {
            string parameter = string.Join(",", Values);
            return Name + "," + parameter;
        }
    }

    public class RemoteCommand
    {
        /// <summary>
        /// Gets or sets the name of the command.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the values of the command.
        /// </summary>
        public string[] Parameter { get; set; }

        /// <summary>
        /// Gets or sets the remark for the command.
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// Checks if the command is the command to check.
        /// </summary>
        /// <param name="commandToCheck">Compare command with this one.</param>
        /// <returns>true if equal.</returns>
        internal bool IsCommand(string commandToCheck)
        {
            if (Name.Equals(commandToCheck, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Resoponsecodes
    /// </summary>
    static class ResponseCodes
    {
        /// <summary>
        /// Gets or sets positive response code.
        /// </summary>
        internal static string ACK => "ACK";

        /// <summary>
        /// Gets or sets event response code.
        /// </summary>
        internal static string EVT => "EVT";

        /// <summary>
        /// Gets or sets negative response codes
        /// </summary>
        internal static string DISCONNECTED => "DISCONNECTED";
        /// <summary>
        /// Error code values; some names share a value, e.g. both MODIFY_TRANSFORMATION entries are
        /// 13 and both SET_TEXT entries are 24.
        /// </summary>
        internal const byte ABORT_ERROR = 1;
        internal const byte ARM_LASER_ERROR = 2;
        internal const byte ASSIGNING_SCANHEADS_ERROR = 3;
        internal const byte BLOCK_GUI_ERROR = 4;
        internal const byte CLOSE_JOB_ERROR = 5;
        internal const byte CLOSE_JOBS_ERROR = 6;
        internal const byte DISABLE_POINTER_ERROR = 7;
        internal const byte DISARM_LASER_ERROR = 8;
        internal const byte ENABLE_POINTER_ERROR = 9;
        internal const byte FILE_NOT_EXISTS_ERROR = 10;
        internal const byte FILE_OPEN_ERROR = 11;
        internal const byte INVALID_FILEPATH_ERROR = 12;
        internal const byte MODIFY_TRANSFORMATION_ERROR = 13;
        internal const byte MODIFY_TRANSFORMATION_ERROR_NO_ELEMENT_FOUND = 13;
        internal const byte OBSOLETE_COMMAND = 14;
        internal const byte PARAMETER_COUNT_ERROR = 15;
        internal const byte PARSE_ERROR = 16;
        internal const byte RENDER_AS_BITMAP_ERROR = 17;
        internal const byte RUN_ERROR = 18;
        internal const byte SAVE_ACTIVE_JOB_ERROR = 19;
        internal const byte SET_ACTIVE_JOB_ERROR = 20;
        internal const byte SET_EXECUTOR_TYPE_ERROR = 21;
        internal const byte SET_PREVIEW_PARAMETERS_ERROR = 22;
        internal const byte SET_PROCESS_TRANSFORMATION_ERROR = 23;
        internal const byte SET_TEXT_ERROR = 24;
        internal const byte SET_TEXT_ERROR_JOBELEMENT_NOT_FOUND = 24;
        internal const byte START_PREVIEW_ERROR = 25;
        internal const byte STOP_PREVIEW_ERROR = 26;
        internal const byte UNBLOCK_GUI_ERROR = 27;
        internal const byte UNKNOWN_COMMAND_ERROR = 28;
        internal const byte UPLOAD_JOB_ERROR = 29;
        internal const byte WAIT_ERROR = 30;
        internal const byte SET_EXECUTOR_MODE_ERROR = 31;
        internal const byte SETPENSEVENT_ERROR = 32;
        internal const byte SETPENSEVENT_ERROR_JOBELEMENT_NOT_FOUND = 33;
        internal const byte SETPENSEVENT_ERROR_NO_DATA = 34;
        internal const byte SETPENSEVENT_ERROR_WRONG_PEN = 35;
        internal const byte EXECUTION_STATISTIC_ERROR_NO_DATA = 36;
        internal const byte GET_TRANSFORMATION_ERROR = 37;
        internal const byte GET_TRANSFORMATION_ERROR_NO_JOB = 38;
        internal const byte GET_TRANSFORMATION_ERROR_NO_ELEMENT_FOUND = 39;
        internal const byte SET_TRANSFORMATION_ERROR = 40;
        internal const byte SET_TRANSFORMATION_ERROR_INVALID_DATA = 41;
        internal const byte SET_TRANSFORMATION_ERROR_ELEMENT_NOT_FOUND = 42;
        internal const byte RESET_INCREMENT_ERROR = 43;
        internal const byte RESET_INCREMENT_ERROR_ELEMENT_NOT_FOUND = 44;
        internal const byte SET_LASERON_PROPERTIES_ERROR = 45;
        internal const byte SET_LASERON_PROPERTIES_ERROR_NO_ELEMENT_FOUND = 46;
        internal const byte SET_LASERON_PROPERTIES_ERROR_WRONG_MODE = 47;
        internal const byte SET_LASERON_PROPERTIES_ERROR_WRONG_VALUE = 48;
        internal const byte REFRESH_VIEWPORT_ERROR = 49;
        internal const byte REFRESH_VIEWPORT_ERROR_WRONG_VALUE = 50;
        internal const byte SET_PARAMETER_ERROR = 51;
        internal const byte SET_PARAMETER_ERROR_UNKNOWN = 52;
        internal const byte SET_PARAMETER_ERROR_INVALID_DATA = 53;
        internal const byte MODIFY_JOB_VARIABLES_ERROR = 54;
        internal const byte SET_SCANHEAD_BIAS_ERROR = 55;
        internal const byte SET_SCANHEAD_BIAS_ERROR_UNKNOWN_SCANHEAD = 56;
        internal const byte SET_SCANHEAD_BIAS_ERROR_INVALID_DATA = 57;
        internal const byte SET_SCANHEAD_BIAS_ERROR_HEAD_NOT_CONNECTED = 58;
        internal const byte SET_GLOBAL_SCALE_ERROR = 59;
        internal const byte SET_GLOBAL_SCALE_ERROR_INVALID_DATA = 60;
    }
}
