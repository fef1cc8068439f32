using System;
using System.IO;

namespace OBNELIN.SPICE3.Card
{
    // ReSharper disable once CheckNamespace
    public class EepromManager
    {
        /// <summary>
        /// Cached for the process lifetime; a null or empty value makes the next call read the file
        /// again, so an empty first line is re-read on every call.
        /// </summary>
        private static string _cardSerialNumber = null;
        private const string _eepromCacheDir = "/tmp/eeprom"; // This directory will be created by the systemd service.
        private const string _serialNumberFileName = "/SN.txt"; // This is the name of the serial number file.

        /// <summary>
        /// Replaceable sink for the fallback message; defaults to the console.
        /// </summary>
        public static Action<string> Logger = Console.WriteLine;

        public static string GetCardSerialNumber()
        {
            if (String.IsNullOrEmpty(_cardSerialNumber))
            {
                string eepromFileName = _eepromCacheDir + _serialNumberFileName;
                if (File.Exists(eepromFileName))
                {
                    using (StreamReader reader = new StreamReader(eepromFileName))
                    {
                        // Only the first line of the file is used; ReadLine returns null on an
                        // empty file.
                        _cardSerialNumber = reader.ReadLine();
                    }
                }
                else
                {
                    _cardSerialNumber = "SN300000";   // Use this fallback only for testing purposes. We don't want to overwrite the statically copied SN in the eeprom.
                    Logger.Invoke($"The file {eepromFileName} could not be found. Using the fallback serialnumber {_cardSerialNumber}.");
                }
            }
            return _cardSerialNumber;
        }
    }
}
