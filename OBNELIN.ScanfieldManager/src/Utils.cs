/*
 * Parses a serial number from a host name by stripping "sfc600-" and accepting a four-digit
 * positive number.
 */
namespace OBNELIN.ScanfieldManager
{
    public class Utils
    {
        public static bool TryGetSerialNumberFromHostName(string hostName, out string serialNumber)
        {
            serialNumber = "";
            // For example "SFC600-0012" lowercases to "sfc600-0012", leaves "0012", parses as 12
            // and returns "0012" with leading zeros kept.
            string numberString = hostName.ToLower().Replace("sfc600-", "");

            if (numberString.Length == 4 && int.TryParse(numberString, out int number) && number > 0)
            {
                serialNumber = numberString;
                return true;
            }

            return false;
        }
    }
}
