/*
 * Provides byte-level access to a set of EEPROM devices, each backed by its own NativeFileStream
 * in _eepromDevices and indexed by deviceID. Init must run first, because _eepromDevices and
 * IsConnectedArray are left for it to fill. A device slot holding null makes Read and Write throw
 * IOException. The typed ReadUInt16/ReadUInt32/ReadInt32 helpers and the matching Write overloads
 * all go through Read(deviceID, offset, count) and Write(deviceID, offset, byte[]), packing values
 * little-endian.
 */
using System.IO;
using NLog;

namespace OBNELIN.SPICE3.Driver;

public abstract class Eeprom
{
    /// <summary>
    /// Checks if the emulated eeprom or hardware eeprom is present.
    /// </summary>
    /// <param name="deviceID"></param>
    /// <returns></returns>
    public abstract bool IsEnabled(int deviceID);

    public abstract int GetEepromSize(int deviceID);
    protected NativeFileStream[] _eepromDevices;
    protected string EepromPath { get; set; }
    public bool[] IsConnectedArray { get; protected set; }

    public void Write(int deviceID, int offset, byte[] data)
    {
        if (_eepromDevices[deviceID] == null)
        {
            throw new IOException(
                $"No EEPROM connected to device {deviceID} or EEPROM was connected after starting the firmware.");
        }

        // Locking on the stream keeps the seek and the write together, so another caller locking
        // the same stream cannot move Position between them.
        lock (_eepromDevices[deviceID])
        {
            _eepromDevices[deviceID].Position = offset;
            _eepromDevices[deviceID].WriteUnbuffered(data, 0, data.Length);
        }
    }

    public byte[] Read(int deviceID, int offset, int count)
    {
        // A zero count returns before the device check, so it succeeds even for a missing device.
        if (count == 0)
        {
            return new byte[0];
        }

        if (_eepromDevices[deviceID] == null)
        {
            throw new IOException(
                $"No EEPROM connected to uio-interface {deviceID} or EEPROM was connected after starting the firmware.");
        }

        lock (_eepromDevices[deviceID])
        {
            _eepromDevices[deviceID].Position = offset;
            return _eepromDevices[deviceID].Read(count);
        }
    }

    public byte ReadByte(int deviceID, int offset)
    {
        var data = Read(deviceID, offset, 1);
        // A read that returns fewer bytes than asked for ends in the IOException below, not in a
        // partial value.
        if (data != null && data.Length == 1)
        {
            return data[0];
        }

        throw new IOException("Unable to read data from EEPROM on interface " + deviceID + ".");
    }

    public void Write(int deviceID, int offset, byte data)
    {
        Write(deviceID, offset, new byte[] { data });
    }

    public ushort ReadUInt16(int deviceID, int offset)
    {
        var data = Read(deviceID, offset, 2);
        if (data != null && data.Length == 2)
        {
            //Need to change byte order because the data is stored in file in le byte order
            return (ushort)((data[1] << 8) | data[0]);
        }

        throw new IOException("Unable to read data from EEPROM on interface " + deviceID + ".");
    }

    public void Write(int deviceID, int offset, ushort data)
    {
        // Low byte first, matching ReadUInt16, so 0x1234 is stored as 0x34 then 0x12.
        Write(deviceID, offset, new byte[] { (byte)(data & 0xff), (byte)((data >> 8) & 0xff) });
    }

    public uint ReadUInt32(int deviceID, int offset)
    {
        var data = Read(deviceID, offset, 4);
        if (data != null && data.Length == 4)
        {
            //Need to change byte order because the data is stored in file in le byte order
            return (uint)((data[3] << 24) | (data[2] << 16) | (data[1] << 8) | data[0]);
        }

        throw new IOException("Unable to read data from EEPROM on interface " + deviceID + ".");
    }

    public void Write(int deviceID, int offset, uint data)
    {
        Write(deviceID, offset, new byte[]
        {
            (byte)((data) & 0xff),
            (byte)((data >> 8) & 0xff),
            (byte)((data >> 16) & 0xff),
            (byte)((data >> 24) & 0xff)
        });
    }

    public int ReadInt32(int deviceID, int offset)
    {
        // Reads the same four bytes as ReadUInt32 and reinterprets them as signed, so FF FF FF FF
        // comes back as -1 in the default unchecked context.
        return (int)ReadUInt32(deviceID, offset);
    }

    public void Write(int deviceID, int offset, int data)
    {
        Write(deviceID, offset, (uint)data);
    }

    /// <summary>
    /// Init sizes both device arrays from this value, so a subclass must set it before Init runs;
    /// EmulatedEeprom sets it in its constructor.
    /// </summary>
    public int DeviceCount { get; protected set; } = 2;

    public abstract void Init();
}
