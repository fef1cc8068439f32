namespace OBNELIN.SPICE3.Card
{
    using System;
    using System.IO;

    /// <summary>
    /// Caches the card serial number in a static field for the whole process.
    /// </summary>
    public class EepromManager
    {
        private static string _cardSerialNumber = null;
        // Taken under the hardware stand-in's folder when SPICE3_HW_ROOT is set.
        private static readonly string _eepromCacheDir = Environment.GetEnvironmentVariable("SPICE3_HW_ROOT") + "/tmp/eeprom";
        private const string _serialNumberFileName = "/SN.txt";

        /// <summary>
        /// Used to get the current card serialnumber.
        /// </summary>
        /// <returns></returns>
        public static string GetCardSerialNumber()
        {
            //Load a cached version.
            if (string.IsNullOrEmpty(_cardSerialNumber))
            {
                // The cache directory and file name are joined by plain concatenation, because the
                // file name already begins with a slash.
                var serialNumberPath = _eepromCacheDir + _serialNumberFileName;

                if (File.Exists(serialNumberPath))
                {
                    using (var reader = new StreamReader(serialNumberPath))
                    {
                        // Only the first line of the file is read. An empty file caches null, so
                        // the file is read again on the next call.
                        _cardSerialNumber = reader.ReadLine();
                    }
                }
                else
                {
                    // When the file is missing, a fixed fallback serial is cached and the file is
                    // not checked again.
                    _cardSerialNumber = @"SN300000";
                    Logger($"The file {serialNumberPath} could not be found. Using the fallback serialnumber {_cardSerialNumber}.");
                }
            }

            return _cardSerialNumber;
        }

#pragma warning disable S1118 // Utility classes should not have public constructors
        public EepromManager()
        {
        }
#pragma warning restore S1118 // Utility classes should not have public constructors

        /// <summary>
        /// Allows you to override where the log stuff goes - useful when testing
        /// </summary>
        public static Action<string> Logger = Console.WriteLine;
    }
}
