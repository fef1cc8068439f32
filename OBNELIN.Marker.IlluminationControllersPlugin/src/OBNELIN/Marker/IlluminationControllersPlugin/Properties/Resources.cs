/*
 * Static getters return fixed English literals that give the same text on every call. A few name
 * the emulator and its unknown states. Most are log lines: either format strings whose numbered
 * placeholders each need an argument, or prefixes with no placeholder that end in a space so a
 * value can be appended.
 */
namespace OBNELIN.Marker.IlluminationControllersPlugin.Properties
{
    /// <summary>
    /// Texts of the illumination controllers: the emulator's identity and status, and the log
    /// messages of the Gardasoft driver.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// There are two placeholders, filled in order. Passing string.Format only one argument
        /// throws a FormatException, because {1} has no value.
        /// </summary>
        internal static string String_Format_ControllerIDFormat => "{0} {1}";
        /// <summary>
        /// One placeholder: an argument of 3 gives "Emulator 3".
        /// </summary>
        internal static string String_Format_ControllerCaptionFormat => "Emulator {0}";
        internal static string String_ManufacturerName => "Emulator";
        internal static string String_ModelName => "Illumination controller emulator";
        /// <summary>
        /// The three Unknown texts are equal in value but are separate getters, so rewording one
        /// leaves the other two as they are.
        /// </summary>
        internal static string String_ControllerStatus_Unknown => "Unknown";
        internal static string String_ConnectionStatus_Unknown => "Unknown";
        internal static string String_CommandStatus_Unknown => "Unknown";

        /// <summary>
        /// This is a prefix, not a format string: it has no placeholder and ends in a space, so the
        /// value has to be appended after it.
        /// </summary>
        internal static string LogIlluminationControllerVersion => "Illumination controller: API version ";
        internal static string LogIlluminationControllerStart => string.Empty;
        internal static string LogIlluminationControllerStartConnect => "Illumination controller: connecting to ";
        internal static string LogIlluminationControllerStartAutoConnect => "Illumination controller: connecting to the configured or first found controller";
        internal static string LogIlluminationControllerNoControllerFound => "Illumination controller: no controller found";
        internal static string LogIlluminationControllerStartConnectToController => "Illumination controller: opening ";
        internal static string LogIlluminationControllerConnectToControllerFailed => "Illumination controller: opening the controller failed";
        internal static string LogIlluminationControllerStartDiscovering => "Illumination controller: discovering controllers";
        /// <summary>
        /// {0} takes a count. With 2 the line reads "Illumination controller: 2 controller(s)
        /// found".
        /// </summary>
        internal static string LogIlluminationControllerDiscoveringEnded => "Illumination controller: {0} controller(s) found";
        internal static string LogIlluminationControllerApplyChannelData => "Illumination controller: applying the data of {0} channel(s)";
        /// <summary>
        /// There are four placeholders, in this order: controller, data, channel and channel count.
        /// Each one needs an argument, or formatting throws.
        /// </summary>
        internal static string LogIlluminationControllerUploadChannelFailed => "Illumination controller: channel not uploaded (controller {0}, data {1}, channel {2} of {3})";
        /// <summary>
        /// These are plain words with no placeholder, unlike the format strings around them.
        /// </summary>
        internal static string LogIlluminationControllerControllerNull => "null";
        internal static string LogIlluminationControllerControllerOK => "ok";
        internal static string LogIlluminationControllerUploadChannel => "Illumination controller: uploading channel {0}";
        /// <summary>
        /// The arguments are channel, setting and value. For example, 1, Brightness and 50 give
        /// "channel 1: setting Brightness to 50".
        /// </summary>
        internal static string LogIlluminationControllerSetControllerValue => "Illumination controller: channel {0}: setting {1} to {2}";
        /// <summary>
        /// This takes the same three arguments in the same order as the line above, so both can be
        /// formatted from one argument list.
        /// </summary>
        internal static string LogIlluminationControllerSetControllerValueIsBlocked => "Illumination controller: channel {0}: {1} = {2} not sent (blocked)";
        internal static string LogIlluminationControllerSetControllerValueResult => "Illumination controller: channel {0}: {1} is {2}";
        internal static string LogIlluminationControllerDownloadChannel => "Illumination controller: downloading channel {0}";
        internal static string LogIlluminationControllerDownloadChannelDataNotConnected => "Illumination controller: channel not downloaded, not connected";
        internal static string LogIlluminationControllerMessagePopup => "Illumination controller: message ";
        internal static string LogIlluminationControllerStatus => "Illumination controller {0}: status {1}";
        internal static string LogIlluminationControllerStatusMessage => "Status: {0}";
        internal static string LogIlluminationControllerConnection => "Illumination controller {0}: connection {1}";
        internal static string LogIlluminationControllerConnectionMessage => "Connection: {0}";
        internal static string LogIlluminationControllerCommand => "Illumination controller {0}: command {1} {2}";
        internal static string LogIlluminationControllerCommandMessage => "Command {0}: {1}";
        /// <summary>
        /// This line ends with a space and the next one starts with one, so appending a text after
        /// each part keeps single spaces between them.
        /// </summary>
        internal static string LogIlluminationControllerReply => "Illumination controller: command ";
        internal static string LogIlluminationControllerReplyBy => " answered by ";
        internal static string LogIlluminationControllerDisconnect => "Illumination controller: disconnecting";
        internal static string LogIlluminationControllerReleaseController => "Illumination controller: releasing the controller";
        internal static string LogIlluminationControllerReleaseStop => "Illumination controller: no controller to release";
        internal static string LogIlluminationControllerDownloadControllerDataFailed => "Illumination controller: controller data not downloaded, not connected";
        internal static string LogIlluminationControllerDownloadControllerData => "Illumination controller: downloading the controller data";
        internal static string LogIlluminationControllerReset => "Illumination controller: restoring the settings";
        /// <summary>
        /// There are three placeholders: channel, brightness and a timeout that the text labels as
        /// milliseconds. The two lines below use only the first two.
        /// </summary>
        internal static string LogIlluminationControllerSetBrightness => "Illumination controller: channel {0}: brightness {1} (timeout {2} ms)";
        internal static string LogIlluminationControllerSetBrightnessTimeout => "Illumination controller: channel {0}: brightness {1} not confirmed in time";
        internal static string LogIlluminationControllerSetBrightnessSuccess => "Illumination controller: channel {0}: brightness {1} set";
        internal static string LogIlluminationControllerPopupConfigData => "Controller {0} {1} {2}";
        internal static string LogIlluminationControllerPopupConfigChannel => "Channel {0} (number {1})";
        internal static string LogIlluminationControllerPopupConfigChannelData => "Registers ";
        /// <summary>
        /// The two leading spaces indent each item under the channel and register lines. The third
        /// placeholder is shown in parentheses.
        /// </summary>
        internal static string LogIlluminationControllerPopupConfigItem => "  {0} = {1} ({2})";
    }
}
