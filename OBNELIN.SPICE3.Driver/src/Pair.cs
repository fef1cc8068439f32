/*
 * Holds two settable values of any types and prints them as "V1=first V2=second".
 */
using System.IO.Ports;

namespace OBNELIN.SPICE3.Driver
{
    internal class Pair<T1, T2>
    {
        public T1 First { get; set; }
        public T2 Second { get; set; }
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }
        public override string ToString()
        {
            return string.Format("V1={0} V2={1}", First, Second);
        }
    }
}
