/*
 * Disposable view contract for a line profiler: it holds a measurement count and a message
 * delegate, and is told the line's start and end points.
 */
using System;
using GlmSharp;

namespace OBNELIN.Marker.Device.DistanceSensor
{
    public interface ILineProfilerView : IDisposable
    {
        Action<string, string> ShowMessageDelegate { get; set; }

        int Measurements { get; set; }

        void UpdateLine(dvec2 start, dvec2 end);
    }
}
