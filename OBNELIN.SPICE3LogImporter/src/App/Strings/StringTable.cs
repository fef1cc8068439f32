/*
 * Serves a fixed set of UTF-8 strings, numbered 0 to 33, from one byte array that the static
 * constructor transforms in place before any getter can run. Each GetTextNN getter checks its slot
 * in CachedStrings and, on the first call only, passes its fixed offset and length to
 * DecodeAndCache, which builds the string from that slice and stores it. Later calls return the
 * stored instance without touching the bytes again. The slices sit back to back: each offset is
 * the previous offset plus the previous length.
 */
using System.Text;

namespace App.Strings
{
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Holds the transformed bytes for every string; the getters read it only through
        /// DecodeAndCache, and the static constructor writes it in place once.
        /// </summary>
        internal static byte[] EncodedBytes;

        /// <summary>
        /// Has one slot per getter, so its size of 34 must equal the highest getter index plus one;
        /// a null slot means that string has not been built yet.
        /// </summary>
        internal static string[] CachedStrings;

        /// <summary>
        /// Builds the string for one slice with UTF-8 and stores it at index, so the caller must
        /// pass a matching index, offset and length; if offset plus length runs past the array,
        /// GetString throws and nothing is cached.
        /// </summary>
        private static string DecodeAndCache(int index, int offset, int length)
        {
            string text = Encoding.UTF8.GetString(EncodedBytes, offset, length);
            CachedStrings[index] = text;
            return text;
        }

        public static string GetText00()
        {
            // The null-coalescing check makes decoding happen once per slot; this slice covers
            // bytes 0 through 52, and the next getter starts at 53.
            return CachedStrings[0] ?? DecodeAndCache(0, 0, 53);
        }

        public static string GetText01()
        {
            // Offset 53 plus length 17 gives 70, where the following slices begin.
            return CachedStrings[1] ?? DecodeAndCache(1, 53, 17);
        }

        public static string GetText02()
        {
            return CachedStrings[2] ?? DecodeAndCache(2, 70, 0);
        }

        public static string GetText03()
        {
            // Starts at 70 as well, because the slice before it has length zero.
            return CachedStrings[3] ?? DecodeAndCache(3, 70, 10);
        }

        public static string GetText04()
        {
            return CachedStrings[4] ?? DecodeAndCache(4, 80, 6);
        }

        public static string GetText05()
        {
            return CachedStrings[5] ?? DecodeAndCache(5, 86, 13);
        }

        public static string GetText06()
        {
            return CachedStrings[6] ?? DecodeAndCache(6, 99, 4);
        }

        public static string GetText07()
        {
            return CachedStrings[7] ?? DecodeAndCache(7, 103, 12);
        }

        public static string GetText08()
        {
            return CachedStrings[8] ?? DecodeAndCache(8, 115, 9);
        }

        public static string GetText09()
        {
            return CachedStrings[9] ?? DecodeAndCache(9, 124, 9);
        }

        public static string GetText10()
        {
            return CachedStrings[10] ?? DecodeAndCache(10, 133, 7);
        }

        public static string GetText11()
        {
            return CachedStrings[11] ?? DecodeAndCache(11, 140, 17);
        }

        public static string GetText12()
        {
            return CachedStrings[12] ?? DecodeAndCache(12, 157, 17);
        }

        public static string GetText13()
        {
            return CachedStrings[13] ?? DecodeAndCache(13, 174, 9);
        }

        public static string GetText14()
        {
            return CachedStrings[14] ?? DecodeAndCache(14, 183, 7);
        }

        public static string GetText15()
        {
            return CachedStrings[15] ?? DecodeAndCache(15, 190, 8);
        }

        public static string GetText16()
        {
            return CachedStrings[16] ?? DecodeAndCache(16, 198, 5);
        }

        public static string GetText17()
        {
            return CachedStrings[17] ?? DecodeAndCache(17, 203, 19);
        }

        public static string GetText18()
        {
            return CachedStrings[18] ?? DecodeAndCache(18, 222, 36);
        }

        public static string GetText19()
        {
            // This is the longest slice, 71 bytes from offset 258, so it ends at 329, where
            // GetText20 begins.
            return CachedStrings[19] ?? DecodeAndCache(19, 258, 71);
        }

        public static string GetText20()
        {
            return CachedStrings[20] ?? DecodeAndCache(20, 329, 26);
        }

        public static string GetText21()
        {
            return CachedStrings[21] ?? DecodeAndCache(21, 355, 4);
        }

        public static string GetText22()
        {
            return CachedStrings[22] ?? DecodeAndCache(22, 359, 9);
        }

        public static string GetText23()
        {
            return CachedStrings[23] ?? DecodeAndCache(23, 368, 2);
        }

        public static string GetText24()
        {
            return CachedStrings[24] ?? DecodeAndCache(24, 370, 7);
        }

        public static string GetText25()
        {
            return CachedStrings[25] ?? DecodeAndCache(25, 377, 6);
        }

        public static string GetText26()
        {
            return CachedStrings[26] ?? DecodeAndCache(26, 383, 2);
        }

        public static string GetText27()
        {
            return CachedStrings[27] ?? DecodeAndCache(27, 385, 11);
        }

        public static string GetText28()
        {
            return CachedStrings[28] ?? DecodeAndCache(28, 396, 16);
        }

        public static string GetText29()
        {
            return CachedStrings[29] ?? DecodeAndCache(29, 412, 13);
        }

        public static string GetText30()
        {
            return CachedStrings[30] ?? DecodeAndCache(30, 425, 7);
        }

        public static string GetText31()
        {
            return CachedStrings[31] ?? DecodeAndCache(31, 432, 15);
        }

        public static string GetText32()
        {
            return CachedStrings[32] ?? DecodeAndCache(32, 447, 8);
        }

        public static string GetText33()
        {
            // The final slice is a single byte at offset 455, so decoding it needs the array to be
            // at least 456 bytes long.
            return CachedStrings[33] ?? DecodeAndCache(33, 455, 1);
        }

        /// <summary>
        /// Runs once, before the first getter call or field access, so the array is already
        /// transformed when any slice is decoded.
        /// </summary>
        static StringTable()
        {
            // Allocated before the bytes are set up, so every slot starts out null.
            CachedStrings = new string[34];
            EncodedBytes = new byte[]
            {
                248, 206, 202, 220, 199, 195, 200, 196, 204, 196, 128, 236, 199, 213, 207, 196, 216, 215, 221, 234,
                238, 246, 255, 248, 129, 255, 223, 214, 150, 144, 207, 133, 247, 172, 168, 254, 231, 251, 228, 173, 225,
                230, 238, 245, 227, 245, 164, 228, 238, 187, 227, 168, 227, 210, 253, 239, 249, 242, 242, 253, 243, 196,
                196, 220, 169, 174, 219, 165, 129, 136, 191, 189, 171, 160, 165, 210, 198, 171, 139, 130, 185, 158, 150,
                141, 155, 141, 179, 139, 151, 129, 135, 131, 159, 131, 145, 165, 175, 165, 187, 153, 175, 187, 164, 129,
                163, 176, 180, 148, 181, 162, 160, 149, 187, 175, 176, 138, 170, 190, 174, 169, 130, 178, 164, 185, 134,
                182, 160, 189, 105, 68, 93, 71, 90, 102, 95, 104, 79, 83, 84, 88, 105, 73, 72, 92, 127, 67, 93, 90, 75,
                75, 89, 89, 126, 90, 67, 69, 69, 103, 85, 71, 121, 110, 95, 104, 103, 123, 72, 100, 113, 119, 97, 111,
                101, 98, 87, 113, 123, 105, 108, 77, 119, 114, 121, 88, 124, 119, 68, 120, 123, 114, 92, 93, 80, 6, 5, 83,
                29, 28, 33, 32, 79, 7, 4, 40, 11, 23, 11, 23, 14, 91, 43, 41, 83, 54, 63, 56, 95, 64, 80, 61, 25, 16, 56,
                26, 45, 107, 14, 32, 34, 42, 63, 49, 104, 109, 44, 46, 33, 124, 100, 111, 116, 47, 32, 45, 34, 30, 48, 49,
                114, 21, 57, 61, 51, 36, 40, 127, 132, 129, 135, 251, 239, 246, 224, 236, 241, 230, 142, 242, 246, 238,
                231, 224, 137, 247, 215, 222, 247, 210, 204, 210, 192, 199, 213, 195, 141, 212, 219, 216, 250, 228, 230,
                236, 224, 251, 163, 224, 227, 241, 235, 224, 228, 235, 225, 246, 234, 242, 251, 252, 173, 243, 243, 250,
                225, 246, 228, 229, 255, 249, 243, 230, 156, 130, 141, 158, 192, 151, 141, 128, 142, 165, 137, 141, 131,
                199, 144, 138, 218, 146, 149, 137, 145, 141, 136, 221, 156, 156, 132, 209, 144, 152, 129, 155, 174, 241,
                194, 191, 161, 166, 168, 136, 186, 160, 165, 177, 178, 174, 171, 171, 187, 175, 139, 188, 170, 147, 181,
                174, 166, 167, 162, 164, 179, 247, 253, 249, 10, 110, 80, 76, 77, 90, 88, 72, 110, 74, 83, 85, 117, 66,
                80, 118, 89, 90, 86, 87, 91, 77, 127, 82, 92, 85, 89, 86, 101, 82, 64, 120, 101, 127, 110, 74, 97, 97,
                106, 100, 101, 88, 94, 93, 98, 91, 42, 88, 58, 86, 121, 112, 112, 91, 117, 111, 119, 112, 100, 120, 121,
                121, 41, 89, 3, 24, 28, 73, 21, 95, 17, 53
            };
            // Each byte is XORed with its own position and with 170; because the cast to byte
            // keeps only the low 8 bits, position 1 uses 1 ^ 170 = 171, and position 256 uses the
            // same key as position 0, namely 170.
            for (int x = 0; x < EncodedBytes.Length; x++)
            {
                // Modifies the array in place, and XOR with the same key is its own inverse, so
                // running this loop a second time would undo the change.
                EncodedBytes[x] = (byte)(EncodedBytes[x] ^ x ^ 170);
            }
        }
    }
}
