using System.IO;
using NLog;
using static OBNELIN.SPICE3.Driver.EepromSysOperations;

namespace OBNELIN.SPICE3.Driver
{
    /// <summary>
    /// Interfaces to on-chip FRAM.
    /// </summary>
    public class HardwareEeprom : Eeprom
    {
        /// <summary>
        /// Single shared instance for the fixed device nodes.
        /// </summary>
        public static HardwareEeprom Instance { get; } = new HardwareEeprom();

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 2 Eerpoms with memory range from 0x0 to 0xFFFF .
        /// </summary>
        private const int _deviceCount = 2;

        private HardwareEeprom()
        {
            DeviceCount = _deviceCount;
            EepromPath = Utils.HardwarePath("/dev/spice3/eeprom");
        }

        /// <summary>
        /// Initialize the device interfaces.
        /// </summary>
        public override void Init()
        {
            EepromSysOperations.Instance.Init(Utils.HardwarePath("/sys/class/eeprom/eeprom"));
            _eepromDevices = new NativeFileStream[DeviceCount];
            IsConnectedArray = new bool[DeviceCount];
            for (var i = 0; i < DeviceCount; i++)
            {
                IsConnectedArray[i] = true;
                try
                {
                    // A device that fails to open is marked disconnected instead of aborting
                    // initialization.
                    _eepromDevices[i] = new NativeFileStream(EepromPath + i, FileAccess.ReadWrite, 64, true);
                }
                catch (IOException)
                {
                    _eepromDevices[i] = null;
                    IsConnectedArray[i] = false;
                }
                _log.Info("EEPROM{0}found on UIO-interface {1}.", (_eepromDevices[i] == null ? " NOT " : " "), i);
            }
        }


        /// <summary>
        /// Is the eeprom corresponding to the argument connected?
        /// </summary>
        /// <param name="deviceID">Index of the eeprom.</param>
        public override bool IsEnabled(int deviceID)
        {
            // Negative IDs are not rejected and throw from the array access.
            return deviceID < DeviceCount && IsConnectedArray[deviceID];
        }

        /// <summary>
        /// Finds the size by writing a marker at address 0 and then at each higher address,
        /// detecting the address that wraps onto 0; byte 0 is restored afterwards.
        /// </summary>
        public override int GetEepromSize(int deviceID)
        {
            byte temp = ReadByte(deviceID, 0);
            try
            {
                //write test value and read back
                Write(deviceID, 0, 0xC6);

                //check if default value is returned --> if that is not the case memory is defect or read back is failed
                byte result = ReadByte(deviceID, 0);

                if (result != 0xC6)
                {
                    Write(deviceID, 0, temp);
                    throw new IOException(string.Format("Either reading back or writing when determining size for eeprom {0} did not succeed. Eeprom is probably corrupt now!", deviceID));
                }

                //Write incrementig test-pattern and loop until pattern is overwritten or loop rolls over memory
                int i = 0;
                do
                {
                    ++i;
                    //check if write at [0] was failed and we overwrote pattern here
                    if (ReadByte(deviceID, i) == 0xC6)
                    {
                        Write(deviceID, i, 0x93);
                        result = ReadByte(deviceID, i);
                        if (result != 0x93)
                        {
                            Write(deviceID, i, 0xC6);
                            throw new IOException(string.Format("Either reading back or writing when determining size for eeprom {0} did not succeed. Eeprom is probably corrupt now!", deviceID));
                        }
                        //check if test-pattern [0] is overwritten
                        if (ReadByte(deviceID, 0) == 0x93)
                        {
                            Write(deviceID, 0, temp);
                            return i;
                        }

                        //overwrite test-pattern [i] with default value
                        Write(deviceID, i, 0xC6);
                    }
                    //check memory from 0 to 65k for a both overwriting testpatterns
                } while (i < 65536);
            }
            finally
            {
                // Better safe than sorry: In the worst case this was the MAIN eeprom and we must
                // make sure that we don't leave it with a scrambled byte!!!
                Write(deviceID, 0, temp);
            }

            throw new IOException(string.Format("Unable to determine size of eeprom {0}", deviceID));
        }
    }
}
