/*
 * Indexes the per-engine times by the engine's integer value, so arr needs a slot for each Engine
 * value used.
 */
using System.Runtime.CompilerServices;

namespace OBNELIN.SPICE3.Driver
{
    internal unsafe partial struct TimesDblArray
    {
        /// <summary>
        /// The time of one engine <b>[µs]</b>.
        /// </summary>
        public double this[Engine engine]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            readonly get => arr[(int)engine];
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => arr[(int)engine] = value;
        }
    }
}
