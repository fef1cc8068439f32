/*
 * Compares byte arrays for equality, either whole or over a leading prefix. The public overloads
 * settle shared references, nulls and short arrays, and UnsafeCompare pins both arrays and
 * compares raw memory.
 */
using System.Runtime.CompilerServices;

namespace OBNELIN.SPICE3.Utils
{
    public class Comparer
    {
        public static bool Compare(byte[] a1, byte[] a2, int len)
        {
            // The same reference, including two nulls, counts as equal before any length check.
            if (a1==a2)
                return true;
            if (a1 == null || a2 == null || a1.Length<len||a2.Length<len)
                return false;
            return UnsafeCompare(a1, a2, len);
        }
        public static bool Compare(byte[] a1, byte[] a2)
        {
            if( a1==a2 )
                return true;
            if( a1 == null || a2 == null || a1.Length != a2.Length )
                return false;
            return UnsafeCompare(a1, a2,a1.Length);
        }
        static unsafe bool UnsafeCompare(byte[] a1, byte[] a2, int len)
        {
            fixed (byte* p1 = a1, p2 = a2)
            {
                byte* x1 = p1, x2 = p2;
                int l = len;
                // Compares eight bytes per step, then the 4-, 2- and 1-byte remainders chosen by
                // the low bits of len; len 15 takes one long, one int, one short and one byte.
                for (int i = 0; i < l / 8; i++, x1 += 8, x2 += 8)
                    if (*((long*)x1) != *((long*)x2)) 
                        return false;
                if ((l & 4) != 0) { if (*((int*)x1) != *((int*)x2)) return false; x1 += 4; x2 += 4; }
                if ((l & 2) != 0) { if (*((short*)x1) != *((short*)x2)) return false; x1 += 2; x2 += 2; }
                if ((l & 1) != 0) if (*x1 != *x2) return false;
                return true;
            }
        }
    }
}
