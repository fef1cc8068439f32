/*
 * Offers inlined numeric shortcuts: rounding by floating-point addition, checked and saturating
 * conversion to int, branch-only min and max, bit-trick approximate square roots and a population
 * count. The conversion helpers test their bounds on the unrounded value and then call RoundToInt,
 * which rests on FastRound.
 */
using System.Runtime.CompilerServices;

namespace OBNELIN.SPICE3.Utils
{
    public static class FastMath
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double FastRound(double value)
        {
            // 0x0018000000000000 is 1.5 * 2^52. Adding it pushes the fraction out of the mantissa,
            // so the sum rounds to an integer under the default round-half-to-even mode, and
            // subtracting it restores the magnitude. For example, 2.5 gives 2 and 3.5 gives 4.
            return (value + 0x0018000000000000) - 0x0018000000000000;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int RoundToInt(double value)
        {
            return (int)FastRound(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ThrowOverflowError(double value, double min, double max, string name)
        {
            throw new System.OverflowException(string.Format("Error converting {0} {1} (as integer) into the range {2} to {3}.", name??"value", value, min, max));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int RoundToIntChecked(this double value, double min = int.MinValue, double max = int.MaxValue, string name = null)
        {
            // Written as !(value >= min) so that NaN also fails and throws.
            if (!(value >= min) || value > max)
                ThrowOverflowError(value, min, max, name);
            return RoundToInt(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int RoundToIntSaturating(double value, double min = int.MinValue, double max = int.MaxValue)
        {
            // NaN fails this test as well and is replaced by min.
            if (!(value >= min) )
                value = min;
            if(value>max)
                value = max;

            return RoundToInt(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Max(double a, double b)
        {
            // With a NaN argument the result depends on order: Max(NaN, 1) returns 1, while Max(1,
            // NaN) returns NaN.
            return a > b ? a : b;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Max(float a, float b)
        {
            return a > b ? a : b;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Min(double a, double b)
        {
            return a < b ? a : b;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Min(float a, float b)
        {
            return a < b ? a : b;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static double InvSqrt(double x)
        {
            double xhalf = 0.5 * x;

            // Reads the bits of x as an integer and subtracts half of them from the constant to
            // get a first guess at 1/sqrt(x). One Newton step refines the guess, so the result
            // stays approximate.
            long i = *(long*)&x;
            i = 6910469410427058089L - (i >> 1);
            x = *(double*)&i;
            x *= (1.5 - xhalf * x * x);
            return x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe static float InvSqrt(float x)
        {
            float xhalf = 0.5f * x;

            int i = *(int*)&x;
            i = 0x5F3759DF - (i >> 1);
            x = *(float*)&i;

            x *= (1.5f - xhalf * x * x);
            return x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Sqrt(double x)
        {
            // Approximate, since x * (1/sqrt(x)) carries the error of InvSqrt.
            return InvSqrt(x) * x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Sqrt(float x)
        {
            return InvSqrt(x) * x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int PopulationCount(uint n)
        {
            // Counts set bits in 3-bit groups, adds neighbouring groups into 6-bit sums and totals
            // them with % 63. For n = 7, count is 7 - 3 - 1 = 3, and 3 % 63 = 3.
            uint count = n - ((n >> 1) & 0xdb6db6db) - ((n >> 2) & 0x49249249);
            return (int)(((count + (count >> 3)) & 0xc71c71c7) % 63);
        }
    }
}
