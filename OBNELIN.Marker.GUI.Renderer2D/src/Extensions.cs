/*
 * Converts a GlmSharp vector into the chart's 3D point types. Each component is scaled, and y and
 * z are swapped, so (1, 2, 3) at scale 10 becomes (10, 30, 20).
 */
using GlmSharp;
using LightningChartLib.WPF.Charting;
using System.Windows.Media;

public static class Extensions
{
    public static PointFloat3D ToPointFloat3D(this dvec3 value, double scale) => new PointFloat3D((float)(value.x * scale), (float)(value.z * scale), (float)(value.y * scale));

    /// <summary>
    /// Only x is rounded to float before it is multiplied by the double scale; y and z are rounded
    /// after.
    /// </summary>
    public static SeriesPoint3D ToSeriesPoint3D(this dvec3 value, double scale, Color color) => new SeriesPoint3D((float)value.x * scale, (float)value.z * scale, (float)value.y * scale, color);
}
