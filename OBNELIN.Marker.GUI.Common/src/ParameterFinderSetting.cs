/*
 * Stores settings for a two-axis parameter sweep: template name, a centering flag, an integer size
 * and a double pitch. Each axis also has a pen flag, a selected property name, a start value and a
 * delta.
 */
using GlmSharp;

namespace OBNELIN.Marker.GUI.Common
{
    public class ParameterFinderSetting
    {
        public string TemplateName { get; set; }
        public bool ShouldCenterJob { get; set; }
        public ivec2 Size { get; set; }
        public dvec2 Pitch { get; set; }

        public bool IsPenX { get; set; }
        public bool IsPenY { get; set; }

        public string SelectedPropertyX { get; set; }
        public string SelectedPropertyY { get; set; }

        public double StartValueX { get; set; }
        public double StartValueY { get; set; }

        public double DeltaValueX { get; set; }
        public double DeltaValueY { get; set; }
    }
}
