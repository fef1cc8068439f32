using System.Collections.Generic;
using System.Windows.Media;
using GlmSharp;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// An area that a custom renderable job element shows in the workspace: its corner points in
    /// world coordinates, its color and its opacity.
    /// </summary>
    public class CustomJobElementData
    {
        public IEnumerable<dvec2> Points { get; set; } = new List<dvec2>();

        public Color Color { get; set; }

        public double Opacity { get; set; } = 1;
    }
}
