/*
 * Declares two record-struct event argument types, each carrying one boolean flag, with
 * value-based equality.
 */
using GlmSharp;

using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Events
{
    public record struct QuickExecutionParameterEventArgs(bool MarkSelectedJobElementsOnly);

    public record struct JobParameterParameterEventArgs(bool EnableQueue);
}
