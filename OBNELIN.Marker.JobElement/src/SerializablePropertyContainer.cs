using System.Globalization;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Context in which a job element's properties are read from or written to text: the culture
    /// that numbers and dates are written in (invariant by default, as in job files).
    /// </summary>
    public class SerializablePropertyContainer
    {
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
    }
}
