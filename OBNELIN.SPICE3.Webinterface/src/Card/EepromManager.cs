/*
 * Reads the box serial number from the first line of a cached EEPROM text file and keeps it in a
 * static field for later calls. Without that file, a fixed fallback value is cached and reported
 * through Logger.
 */
namespace OBNELIN.SPICE3.Card
{
    public class EepromManager
    {
        private const string _eepromCacheDir = "/tmp/eeprom";
        private const string _serialNumberFileName = "/SN.txt";
        private static string _cardSerialNumber = null;

        /// <summary>
        /// Replaceable sink for the fallback message; it defaults to the console.
        /// </summary>
        public static System.Action<string> Logger = System.Console.WriteLine;

        /// <summary>
        /// Returns the serial number of this SPICE box.
        /// </summary>
        /// <returns>The card serial number.</returns>
        public static string GetCardSerialNumber()
        {
            // Null or empty counts as not yet read, so an empty file (ReadLine gives null) is read
            // again on every call.
            if (string.IsNullOrEmpty(_cardSerialNumber))
            {
                string _serialNumberFile = _eepromCacheDir + _serialNumberFileName;
                if (System.IO.File.Exists(_serialNumberFile))
                {
                    using System.IO.StreamReader fs = new(_serialNumberFile);
                    _cardSerialNumber = fs.ReadLine();
                } else {

                    _cardSerialNumber = "SN300000";
                    Logger($"The file {_serialNumberFile} could not be found. Using the fallback serialnumber {_cardSerialNumber}.");
                }
            }
            return _cardSerialNumber;
        }
    }
}
