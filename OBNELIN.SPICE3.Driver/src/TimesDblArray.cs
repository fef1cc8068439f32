/*
 * Holds seven doubles in a fixed-size buffer and formats them as one "engine: value" line for each
 * Engine enum value, read through this[e].
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.Driver
{
    internal unsafe partial struct TimesDblArray
    {
        private fixed double arr[7];

        public override string ToString()
        {
            var result = new StringBuilder();
            foreach (var e in Enum.GetValues<Engine>())
            {
                result.Append(e).Append(": ").Append(this[e]).Append(", \n");
            }

            return result.ToString();
        }
    }
}
