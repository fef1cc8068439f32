/*
 * Collects the byte codes the remote client uses to report errors, together with three text
 * markers for acknowledgements, events and a closed connection. The byte values are const, so they
 * are fixed at compile time and can serve as switch case labels. The markers are read-only static
 * properties that return the same literal on every call. Related failures share a name prefix,
 * with suffixes such as _NO_DATA or _ELEMENT_NOT_FOUND marking more specific causes.
 */
namespace RemoteClient
{
    /// <summary>
    /// Static and internal, so the codes are reachable only from this assembly and the class cannot
    /// be instantiated.
    /// </summary>
    internal static class ResponseCodes
    {
        /// <summary>
        /// Codes start at 0x01 and mostly rise in steps of one; zero is not assigned to any name
        /// here.
        /// </summary>
        internal const byte ABORT_ERROR = 0x01;
        internal const byte ARM_LASER_ERROR = 0x02;
        internal const byte ASSIGNING_SCANHEADS_ERROR = 0x03;
        internal const byte BLOCK_GUI_ERROR = 0x04;
        internal const byte CLOSE_JOB_ERROR = 0x05;
        internal const byte CLOSE_JOBS_ERROR = 0x06;
        internal const byte DISABLE_POINTER_ERROR = 0x07;
        internal const byte DISARM_LASER_ERROR = 0x08;
        internal const byte ENABLE_POINTER_ERROR = 0x09;
        internal const byte FILE_NOT_EXISTS_ERROR = 0x0A;
        internal const byte FILE_OPEN_ERROR = 0x0B;
        internal const byte INVALID_FILEPATH_ERROR = 0x0C;
        internal const byte MODIFY_TRANSFORMATION_ERROR = 0x0D;
        internal const byte MODIFY_TRANSFORMATION_ERROR_NO_ELEMENT_FOUND = 0x0D; 
        internal const byte OBSOLETE_COMMAND = 0x0E;
        internal const byte PARAMETER_COUNT_ERROR = 0x0F;
        internal const byte PARSE_ERROR = 0x10;
        internal const byte RENDER_AS_BITMAP_ERROR = 0x11;
        internal const byte RUN_ERROR = 0x12;
        internal const byte SAVE_ACTIVE_JOB_ERROR = 0x13;
        internal const byte SET_ACTIVE_JOB_ERROR = 0x14;
        internal const byte SET_EXECUTOR_TYPE_ERROR = 0x15;
        internal const byte SET_PREVIEW_PARAMETERS_ERROR = 0x16;
        internal const byte SET_PROCESS_TRANSFORMATION_ERROR = 0x17;
        internal const byte SET_TEXT_ERROR = 0x18;
        internal const byte SET_TEXT_ERROR_JOBELEMENT_NOT_FOUND = 0x18;
        internal const byte START_PREVIEW_ERROR = 0x19;
        internal const byte STOP_PREVIEW_ERROR = 0x1A;
        internal const byte UNBLOCK_GUI_ERROR = 0x1B;
        internal const byte UNKNOWN_COMMAND_ERROR = 0x1C;
        internal const byte UPLOAD_JOB_ERROR = 0x1D;
        internal const byte WAIT_ERROR = 0x1E;
        internal const byte SET_EXECUTOR_MODE_ERROR = 0x1F;
        /// <summary>
        /// SETPENSEVENT has a general code followed by three more specific ones, 0x20 to 0x23.
        /// </summary>
        internal const byte SETPENSEVENT_ERROR = 0x20;
        internal const byte SETPENSEVENT_ERROR_JOBELEMENT_NOT_FOUND = 0x21;
        internal const byte SETPENSEVENT_ERROR_NO_DATA = 0x22;
        internal const byte SETPENSEVENT_ERROR_WRONG_PEN = 0x23;
        internal const byte EXECUTION_STATISTIC_ERROR_NO_DATA = 0x24;
        internal const byte GET_TRANSFORMATION_ERROR = 0x25;
        internal const byte GET_TRANSFORMATION_ERROR_NO_JOB = 0x26;
        internal const byte GET_TRANSFORMATION_ERROR_NO_ELEMENT_FOUND = 0x27;
        internal const byte SET_TRANSFORMATION_ERROR = 0x28;
        internal const byte SET_TRANSFORMATION_ERROR_INVALID_DATA = 0x29;
        internal const byte SET_TRANSFORMATION_ERROR_ELEMENT_NOT_FOUND = 0x2A;
        internal const byte RESET_INCREMENT_ERROR = 0x2B;
        internal const byte RESET_INCREMENT_ERROR_ELEMENT_NOT_FOUND = 0x2C;
        internal const byte SET_LASERON_PROPERTIES_ERROR = 0x2D;
        internal const byte SET_LASERON_PROPERTIES_ERROR_NO_ELEMENT_FOUND = 0x2E;
        internal const byte SET_LASERON_PROPERTIES_ERROR_WRONG_MODE = 0x2F;
        internal const byte SET_LASERON_PROPERTIES_ERROR_WRONG_VALUE = 0x30;
        internal const byte REFRESH_VIEWPORT_ERROR = 0x31;
        internal const byte REFRESH_VIEWPORT_ERROR_WRONG_VALUE = 0x32;
        internal const byte SET_PARAMETER_ERROR = 0x33;
        internal const byte SET_PARAMETER_ERROR_UNKNOWN = 0x34;
        internal const byte SET_PARAMETER_ERROR_INVALID_DATA = 0x35;
        internal const byte MODIFY_JOB_VARIABLES_ERROR = 0x36;
		/// <summary>
		/// The SET_SCANHEAD_BIAS and SET_GLOBAL_SCALE codes continue the same sequence up to 0x3C,
		/// the highest value here.
		/// </summary>
		internal const byte SET_SCANHEAD_BIAS_ERROR = 0x37;
		internal const byte SET_SCANHEAD_BIAS_ERROR_UNKNOWN_SCANHEAD = 0x38;
		internal const byte SET_SCANHEAD_BIAS_ERROR_INVALID_DATA = 0x39;
		internal const byte SET_SCANHEAD_BIAS_ERROR_HEAD_NOT_CONNECTED = 0x3A;
		internal const byte SET_GLOBAL_SCALE_ERROR = 0x3B;
		internal const byte SET_GLOBAL_SCALE_ERROR_INVALID_DATA = 0x3C;
		/// <summary>
		/// Unlike the byte codes, these response markers are strings; being properties rather than
		/// const, they cannot be used as case labels in a switch.
		/// </summary>
		internal static string ACK { get { return "ACK"; } }
        internal static string EVT { get { return "EVT"; } }
        internal static string DISCONNECTED { get { return "DISCONNECTED"; } }
    }
}
