using System;
using System.IO;

namespace OBNELIN.SPICE3.Driver;

/**
 * System variables:
 * dev_addr [idx]
 * Get or set i2c address of eeprom with index [idx].
 * read_dec [idx]
 * Get i2c address as decimal format. use convert for writing addresses
 * mem_addr [idx]
 * Get or set memory address (2 bytes) the firmware uses
 * uio_version [idx]
 * return date and time of uio driver compilation
 * 
 * status [idx]
 * returns ok (after dev_addr was set) and not exists. or something other
 */

public class EepromSysOperations : SysOperations, IDisposable
{
    /// <summary>
    /// UIO Driver Version variable
    /// </summary>
    private SysFile _sysUioVersion;
    /// <summary>
    /// Eeprom Status variable
    /// </summary>
    private SysFile _sysStatus;
    /// <summary>
    /// Eeprom Address variable
    /// </summary>
    private SysFile _sysDevAddr;
    /// <summary>
    /// Eeprom Memory Address variable
    /// </summary>
    private SysFile _sysMemAddr;
    /// <summary>
    /// Eeprom Reset variable
    /// </summary>
    private SysFile _sysReset;

    /// <summary>
    /// Singleton. Init must run before any accessor, because the SysFile fields are null until
    /// then.
    /// </summary>
    internal static EepromSysOperations Instance { get; } = new();

    public override void Init(string sysFilePath)
    {
        _sysUioVersion =  new SysFile(sysFilePath, "uio_version", FileAccess.Read, 2048);
        _sysStatus = new SysFile(sysFilePath, "status", FileAccess.Read, 2048);
        _sysDevAddr = new SysFile(sysFilePath, "dev_addr", FileAccess.ReadWrite, 2048);
        _sysMemAddr = new SysFile(sysFilePath, "mem_addr", FileAccess.ReadWrite, 2048);
        _sysReset = new SysFile(sysFilePath, "reset", FileAccess.Write, 2048);
    }

    public override void ResetToDefaults()
    {
    }

    /// <summary>
    /// Read the kernel driver version.
    /// </summary>
    /// <returns></returns>
    public uint GetUioVersion()
    {
        // The uio_version variable is parsed as hexadecimal, while dev_addr and mem_addr below are
        // parsed as decimal.
        return _sysUioVersion.ReadHex32(); //Fastest way to read is to do it directly
    }
    

    /// <summary>
    /// Returns the 7 Bit address of the device. (You need to include the Read/Write bit!)
    /// </summary>
    /// <param name="deviceIndex"></param>
    /// <returns></returns>
    public byte GetDeviceAddress(int deviceIndex)
    {
        // Convert.ToByte throws OverflowException when the driver reports a value above 255.
        return Convert.ToByte(_sysDevAddr.ReadDecimal(deviceIndex));
    }

    /// <summary>
    /// Sets the 7 Bit address of the device. (You need to include the Read/Write bit!)
    /// </summary>
    /// <param name="deviceIndex"></param>
    /// <param name="address"></param>
    public void SetDeviceAddress(int deviceIndex, byte address)
    {
        _sysDevAddr.Write(deviceIndex, address);
    }

    /// <summary>
    /// Gets the begin address for the data.
    /// </summary>
    /// <param name="deviceIndex">Index of the uio device.</param>
    /// <returns>Memory address of the data</returns>
    public ushort GetMemoryAddress(int deviceIndex)
    {
        // Convert.ToUInt16 throws OverflowException when the value is above 65535.
        return Convert.ToUInt16(_sysMemAddr.ReadDecimal(deviceIndex));
    }

    /// <summary>
    /// Sets the memory address of the data. (Only two byte addresses supported at the moment)
    /// </summary>
    /// <param name="deviceIndex">Index of the uio (eeprom) device.</param>
    /// <param name="address">Memory address of the data.</param>
    public void SetMemoryAddress(int deviceIndex, ushort address)
    {
        _sysMemAddr.Write(deviceIndex, address);
    }

    /// <summary>
    /// Resets the kernel driver device.
    /// </summary>
    /// <param name="deviceIndex">Index of the uio (eeprom) device.</param>
    public void Reset(int deviceIndex)
    {
        // Writes the index and the value 1 as one text line, which the reset variable expects.
        _sysReset.Write($"{deviceIndex} 1", false);
    }

    public void Dispose()
    {
    }
}
