/*
 * Every getter returns a text and keeps no state. Most are nameof expressions, which the compiler
 * turns into the bare member name: renaming a member of the channel settings class or the settings
 * view changes the returned text with it, and removing one stops the build. The last getter builds
 * a scheme prefix from the framework's Uri constants.
 */
using System;
using OBNELIN.Marker.IlluminationControllersPlugin;
using OBNELIN.Marker.IlluminationControllersPlugin.Base;
using View = OBNELIN.Marker.IlluminationControllersPlugin.IlluminationControllerSettingView;

namespace ca
{
    /// <summary>
    /// The string getters this assembly's code calls (its own string table, whose data is not in
    /// the sources). Nothing is decoded: each getter gives what its callers need, taken from the
    /// callers themselves: the name of the property a setter notifies, the register a channel value
    /// is written to (named like the channel setting), the scheme of the web-interface address.
    /// Texts the callers do not determine (help id, placeholders) are empty.
    /// </summary>
    internal static class cq
    {
        /// <summary>
        /// nameof yields only the final identifier, so this returns "Visibility" with no type name
        /// in front.
        /// </summary>
        internal static string a() => nameof(ChannelVisibility.Visibility);
        internal static string A() => string.Empty;
        /// <summary>
        /// B() and b() differ only in case, which C# treats as different names. B() gives
        /// "Brightness" and b() gives "Brightness2".
        /// </summary>
        internal static string B() => nameof(ChannelConfigurationData.Brightness);
        internal static string b() => nameof(ChannelConfigurationData.Brightness2);
        /// <summary>
        /// C() through F() return property names of the channel settings class exactly; for
        /// example, e() returns "PulseDelay".
        /// </summary>
        internal static string C() => nameof(ChannelConfigurationData.ChannelMode);
        internal static string c() => nameof(ChannelConfigurationData.ChannelTriggerInput);
        internal static string D() => nameof(ChannelConfigurationData.ChannelRetrigger);
        internal static string d() => nameof(ChannelConfigurationData.ChannelCurrentRating);
        internal static string E() => nameof(ChannelConfigurationData.ChannelVoltageRating);
        internal static string e() => nameof(ChannelConfigurationData.PulseDelay);
        internal static string F() => nameof(ChannelConfigurationData.PulseWidth);
        /// <summary>
        /// From here the names come from the settings view through the View alias. The alias does
        /// not appear in the result, so f() returns "Controllers".
        /// </summary>
        internal static string f() => nameof(View.Controllers);
        internal static string G() => nameof(View.SelectedController);
        internal static string g() => nameof(View.IsConnectButtonEnabled);
        internal static string H() => nameof(View.ConnectedController);
        /// <summary>
        /// This returns "ChannelIndex", the same text that nameof over the channel settings class's
        /// ChannelIndex would give, since only the member name is kept.
        /// </summary>
        internal static string h() => nameof(View.ChannelIndex);
        internal static string I() => nameof(View.HasWebInterface);
        internal static string i() => nameof(View.Channels);
        internal static string J() => nameof(View.IsAutoConnect);
        internal static string j() => nameof(View.ChannelVisibilities);
        internal static string K() => nameof(View.ChannelName);
        internal static string k() => nameof(View.IsUsed);
        internal static string L() => nameof(View.ChannelModeIndex);
        internal static string l() => nameof(View.IsChannelTriggerInputEnabled);
        internal static string M() => nameof(View.ChannelTriggerInputIndex);
        internal static string m() => nameof(View.BrightnessMaximum);
        internal static string N() => nameof(View.BrightnessIntervall);
        internal static string n() => nameof(View.IsBrightness2Enabled);
        internal static string O() => nameof(View.TickFrequency);
        internal static string o() => nameof(View.ChannelRetriggerMinimum);
        internal static string P() => nameof(View.LightingRatingMinimum);
        internal static string p() => nameof(View.LightingRatingMaximum);
        internal static string Q() => nameof(View.LightingRatingIntervall);
        internal static string q() => nameof(View.LightingRating);
        internal static string R() => nameof(View.IsVoltageRating);
        internal static string r() => nameof(View.ChannelStatus);
        internal static string S() => nameof(View.Dissipation);
        internal static string s() => nameof(View.MeasuredCurrent);
        internal static string T() => nameof(View.SafePowerVoltage);
        internal static string t() => nameof(View.LightingVoltage);
        internal static string U() => nameof(View.ExpectedVoltage);
        internal static string u() => nameof(View.VoltageDrop);
        internal static string V() => nameof(View.DutyCycle);
        internal static string v() => nameof(View.TriggerCount);
        /// <summary>
        /// W() and w() return "ActiveController" and "ControllerData". The second also equals the
        /// name of the controller interface's ControllerData property.
        /// </summary>
        internal static string W() => nameof(View.ActiveController);
        internal static string w() => nameof(View.ControllerData);
        internal static string X() => nameof(View.LastCommand);
        internal static string x() => nameof(View.LastResponse);
        internal static string Y() => string.Empty;
        internal static string y() => string.Empty;
        internal static string Z() => nameof(View.EventsVisibility);
        internal static string z() => nameof(View.LastMessage);
        /// <summary>
        /// aA() and aa() return "IsConnected" and "IsNotConnected". "IsConnected" also matches the
        /// channel settings class's property of that name.
        /// </summary>
        internal static string aA() => nameof(View.IsConnected);
        internal static string aa() => nameof(View.IsNotConnected);
        internal static string aB() => string.Empty;
        internal static string ab() => string.Empty;
        internal static string aC() => Uri.UriSchemeHttp + Uri.SchemeDelimiter;
    }
}
