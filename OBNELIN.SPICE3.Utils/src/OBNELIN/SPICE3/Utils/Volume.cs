using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.Utils
{
    /// <summary>
    /// A range from Min to Max; 012's CustomVolumeSerializer sends it as [Min, Max].
    /// </summary>
    [Serializable]
    [DataContract]
    public struct Volume
    {
        [DataMember]
        public double Min { get; set; }
        [DataMember]
        public double Max { get; set; }

        public Volume(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "Min={0} Max={1}", Min, Max);
        }
    }
}
