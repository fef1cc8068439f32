namespace OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP;

/// <summary>
/// Command codes of the YLP laser's serial protocol, the number sent as the second field of a
/// message. SetPrr is 4 as YLPAPDLaserDevice's log format shows; the code names the other values
/// only, so they are numbered in their own order here.
/// </summary>
public enum OpCode
{
    ReadDeviceStatus = 1,
    ReadNumberOfApdModes = 2,
    ReadApdModeDescription = 3,
    SetPrr = 4,
    SetOperatingPower = 5,
    ReadApdModeIndex = 6,
    SetApdModeIndex = 7,
    SetLaserEmissionOn = 8,
    SetLaserEmissionOff = 9,
    SetEeOn = 10,
    SetEeOff = 11
}
