/*
 * Emulates EEPROMs with plain files named EepromPath plus the device index, one file per index up
 * to DeviceCount. Init opens a file only for indices whose hardware EEPROM reports not enabled,
 * and marks those indices connected. Other indices get a null stream, so the base Read and Write
 * throw for them. A separate marker file ending in "_enabled" is created or deleted by Enable and
 * checked by IsEnabled.
 */
using System;
using System.IO;
using NLog;

namespace OBNELIN.SPICE3.Driver;

public class EmulatedEeprom : Eeprom
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    private const int _defaultEmulatedEepromSizeByte = 128;
    private const int _deviceCount = 4;
    public static EmulatedEeprom Instance { get; } = new();

    #region Initialization
    private EmulatedEeprom()
    {
        DeviceCount = _deviceCount;
        EepromPath = Utils.HardwarePath("/home/spice3/AdapterBoards/eeprom");
    }

    public override void Init()
    {
        _eepromDevices = new NativeFileStream[DeviceCount];
        IsConnectedArray = new bool[DeviceCount];
        for (var i = 0; i < DeviceCount; i++)
        {
            // When the hardware EEPROM is enabled for this index, the emulated device stays absent
            // (see the else branch).
            if (!HardwareEeprom.Instance.IsEnabled(i))
            {
                IsConnectedArray[i] = true;
                try
                {
                    var path = EepromPath + i.ToString();
                    // A missing file, or one shorter than 128 bytes, is grown to 128 bytes. For
                    // example, a 100-byte file becomes 128 bytes, while a longer file keeps its
                    // length.
                    if (!File.Exists(path) || new FileInfo(path).Length < _defaultEmulatedEepromSizeByte)
                    {
                        using var f = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                        f.SetLength(_defaultEmulatedEepromSizeByte);
                    }

                    _eepromDevices[i] = new NativeFileStream(path, FileAccess.ReadWrite, 64, true);
                }
                catch (Exception ex)
                {
                    // One failing index is logged and marked disconnected, and the loop still goes
                    // on to the remaining devices.
                    _log.Warn(ex, "Error on init for device {0}", i);

                    _eepromDevices[i] = null;
                    IsConnectedArray[i] = false;
                }
            }
            else
            {
                _eepromDevices[i] = null;
                IsConnectedArray[i] = false;
            }
        }
    }

    /// <summary>
    /// Checks if the eeprom ioctl driver interface is enabled.
    /// </summary>
    /// <param name="deviceID"></param>
    /// <returns></returns>
    public override bool IsEnabled(int deviceID)
    {
        var path = $"{EepromPath}{deviceID}_enabled";
        var result = File.Exists(path);
        _log.Info($"{path}: {result}");
        return result;
    }

    public void Enable(int deviceID, bool enable)
    {
        var path = $"{EepromPath}{deviceID}_enabled";
        var wasExisting = File.Exists(path);
        _log.Info($"{path} exists? : {wasExisting}");
        // Enabling only creates the marker when it is absent, and disabling only deletes an
        // existing one, so repeated calls change nothing.
        if (enable)
        {
            if (!wasExisting)
            {
                File.Create(path).Dispose();
                NativeFile.Sync(path);
                _log.Info("Created: " + path);
            }
        }
        else if (wasExisting)
        {
            File.Delete(path);
            _log.Info("Deleted: " + path);
        }
    }

    /// <summary>
    /// Reports 128 whatever the file's real length, even when a longer file was left in place by
    /// Init.
    /// </summary>
    public override int GetEepromSize(int deviceID) => _defaultEmulatedEepromSizeByte;

    #endregion
}
