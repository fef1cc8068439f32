using System;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Card;
using OBNELIN.SPICE3.Driver;
using System.Linq;
using System.Reflection;

namespace OBNELIN.SPICE3.RTB.Dispatcher;

/// <summary>
/// Dispatcher class for SystemConfigManager.
/// </summary>
[MsgPackRpcServiceContract]
public class SystemDispatcher
{
    /// <summary>
    /// Returns the string-representation of the operating system's version.
    /// </summary>
    /// <returns>A string that identifies the version of the operating system.</returns>
    [MsgPackRpcMethod]
    public string GetOSVersion()
    {
        return System.Environment.OSVersion.Version.ToString();
    }

    /// <summary>
    /// Returns the string-representation of the version of the firmware that is currently running.
    /// </summary>
    /// <returns>A string that identifies the version of the firmware.</returns>
    [MsgPackRpcMethod]
    public string GetFirmwareVersion()
    {
        // This is the assembly version of this service, not the product version string returned
        // below.
        return (Assembly.GetExecutingAssembly().GetName().Version.ToString());
    }

    /// <summary>
    /// Returns the string-representation of the firmware's product version.
    /// e.g. "1.1.0+0"
    /// 
    /// </summary>
    /// <returns>A string that identifies the product version of the firmware.</returns>
    [MsgPackRpcMethod]
    public string GetFirmwareProductVersion()
    {
        return (Program.GetProductVersion());
    }

    /// <summary>
    /// Returns the string-representation of the FPGA's version number.
    /// </summary>
    /// <returns>A string that identifies the version of the FPGA.</returns>
    [MsgPackRpcMethod]
    public string GetFpgaVersion()
    {
        // The hardware value is printed as eight lowercase hex digits with a prefix. For example,
        // 0x1A2B becomes "0x00001a2b".
        return ("0x" + EngineSysOperations.Instance.GetFpgaVersion().ToString("x8"));
    }

    /// <summary>
    /// Returns the card's serial number.
    /// </summary>
    /// <returns>A string that identifies the card's serial number.</returns>
    [MsgPackRpcMethod]
    public string GetCardSerialNumber() {
        return EepromManager.GetCardSerialNumber();
    }

    /// <summary>
    /// Returns the current system time in UTC format.
    /// </summary>
    /// <returns>The current system time in UTC.</returns>
    [MsgPackRpcMethod]
    public DateTime GetUniversalTime()
    {
        return (SystemClock.GetUniversalTime());
    }

    /// <summary>
    /// Returns the system time in the time zone in which the card is located.
    /// </summary>
    /// <returns>The system time in the card's configured time zone.</returns>
    [MsgPackRpcMethod]
    public DateTime GetTime()
    {
        // The time is converted from UTC using the configured zone, so a change to SystemConfig's
        // TimeZone takes effect on the next call.
        return (System.TimeZoneInfo.ConvertTimeFromUtc(SystemClock.GetUniversalTime(), SystemConfigManager.Instance.TimeZone));
    }

    /// <summary>
    /// Sets the system time of the card according to the UTC standard.
    /// </summary>
    /// <param name="time">The new system time to be set (in UTC).</param>
    [MsgPackRpcMethod]
    public void SetSystemTime(DateTime time)
    {
        // The value is handed to SystemClock as given. The caller is expected to pass UTC.
        SystemClock.SetSystemTime(time);
    }

    /// <summary>
    /// Returns a list of all the time zones supported by the card.
    /// </summary>
    /// <returns>An array of all time zones supported by the card.</returns>
    [MsgPackRpcMethod]
    public TimeZone[] GetSupportedTimeZones()
    {
        // Zones are sorted by Id so that clients get a stable order between calls.
        return System.TimeZoneInfo.GetSystemTimeZones(true)
            .Select(tzi => new TimeZone(tzi))
            .OrderBy(tz => tz.Id)
            .ToArray();
    }

    /// <summary>
    /// Loads <see cref="SystemConfig"/> from an xml-file at a hard-coded location
    /// If this file exists, it is processed and the loaded <see cref="SystemConfig"/>-object will replace the existing one.
    /// </summary>
    [MsgPackRpcMethod]
    public void LoadSystemConfig()
    {
        SystemConfigManager.Instance.LoadConfig();
    }

    /// <summary>
    /// Store <see cref="SystemConfig"/> an xml-file at a hard-coded location.
    /// </summary>
    [MsgPackRpcMethod]
    public void StoreSystemConfig()
    {
        SystemConfigManager.Instance.StoreConfig();
    }

    /// <summary>
    /// Returns the current <see cref="SystemConfig"/>-object.
    /// <strong>*Caution*:</strong> READI has a global set of sytem-parameters and not all of them are user-specific.
    /// </summary>
    /// <returns>The card's system configuration.</returns>
    [MsgPackRpcMethod]
    public SystemConfig GetSystemConfig()
    {
        // The live configuration object is returned, not a copy made here.
        return (SystemConfigManager.Instance.Config);
    }

    /// <summary>
    /// Replaces the current <see cref="SystemConfig"/>-object with a passed one.
    /// <strong>*Caution*:</strong> READI has a global set of system-parameters and not all of them are user-specific.
    /// </summary>
    /// <param name="config">The new system configuration to be set.</param>
    [MsgPackRpcMethod]
    public void SetSystemConfig(SystemConfig config)
    {
        // The whole configuration is replaced in one assignment. No merge with the previous values
        // happens here.
        SystemConfigManager.Instance.Config = config;
    }

    /// <summary>
    /// Tells the maximum number of concurrent TCP-connections for the card.
    /// </summary>
    /// <returns>An integer representing the number of connections the card supports.</returns>
    [MsgPackRpcMethod]
    public Int32 GetConnectionLimit()
    {
        // This value comes from the command line at startup and cannot be changed through this
        // service.
        return (Program.CmdLineOptions.ConnectionLimit);
    }

    /// <summary>
    /// Defaults are reset through CommandManager, not through the config managers used above.
    /// </summary>
    [MsgPackRpcMethod]
    public void ResetToDefaults()
    {
        CommandManager.Instance.ResetToDefaults();
    }

    /// <summary>
    /// Clears the operating state that GetOperatingState reports.
    /// </summary>
    [MsgPackRpcMethod]
    public void ResetOperatingState()
    {
        OperatingStateManager.Instance.ResetState();
    }

    [MsgPackRpcMethod]
    public OperatingState GetOperatingState()
    {
        return OperatingStateManager.Instance.OperatingState;
    }
}
