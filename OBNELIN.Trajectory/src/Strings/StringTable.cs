/*
 * Holds one message as a byte table, which the static constructor transforms in place by XOR with
 * each byte's index and a constant. GetErrorMessage decodes the bytes as UTF-8 on its first call
 * and caches the string in DecodedStrings.
 */
using System.Text;

namespace Strings
{
    internal class StringTable
    {
        internal static byte[] EncodedData;
        internal static string[] DecodedStrings;

        private static string Decode(int index, int offset, int length)
        {
            string value = Encoding.UTF8.GetString(EncodedData, offset, length);
            DecodedStrings[index] = value;
            return value;
        }

        public static string GetErrorMessage()
        {
            return DecodedStrings[0] ?? Decode(0, 0, 26);
        }

        static StringTable()
        {
            DecodedStrings = new string[1];
            EncodedData = new byte[] { 255, 197, 195, 199, 193, 216, 194, 141, 214, 209, 193, 203, 195, 196, 208, 202, 200, 194, 152, 207, 223, 205, 213, 220, 220, 199 };
            for (int i = 0; i < EncodedData.Length; i++)
            {
                EncodedData[i] = (byte)(EncodedData[i] ^ i ^ 170);
            }
        }
    }
}
