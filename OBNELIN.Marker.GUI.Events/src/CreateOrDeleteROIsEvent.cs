/*
 * Declares a Prism pub/sub event whose single tuple payload carries a list of ROIs, each with
 * position, size, angle and fill colour, together with one 4x4 matrix.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Prism.Events;
using GlmSharp;

namespace OBNELIN.Marker.GUI.Events
{
    public class CreateOrDeleteROIsEvent : PubSubEvent<(List<(dvec3 Position, dvec2 Size, double Angle, Color FillColor)> ROIs, dmat4 Matrix)>
    { }
}
