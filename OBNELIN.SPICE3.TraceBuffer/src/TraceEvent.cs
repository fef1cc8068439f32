/*
 * Holds one decoded trace event: its absolute tick timestamp, type, payload value, time in
 * microseconds and overflow flag.
 */
using System;

namespace OBNELIN.SPICE3.TraceBuffer
{
    [Serializable]
    public class TraceEvent
    {
        public ulong Timestamp;
        public TraceEventType EventType;  // 8 bit type info
        public int Value;      // 32-bit value
        public double Time;
        public bool Overflow;

        public override string ToString()
        {
            return $"{Timestamp,-16}\t{Time:0.00} \t{EventType,-14}(0x{(byte)EventType:X2}): {Value} {(Overflow ? "True" : "False")}";
        }
    }
}
