/*
 * Holds two formatting flags and a property-name list that starts empty rather than null.
 */
using System.Collections.Generic;

namespace OBNELIN.Marker.GUI.Common
{
    public class PenSetConfig
    {
        public bool ShortHeader { get; set; }
        public bool EnumAsIndex { get; set; }
        public List<string> Properties { get; set; } = new List<string>();
    }
}
