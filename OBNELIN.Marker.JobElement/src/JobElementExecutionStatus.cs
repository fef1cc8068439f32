using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement;

/// <summary>What a workspace rendered for one processing holder and how far its time estimation is.</summary>
public class JobElementExecutionStatus
{
    public dmat4 Trafo { get; set; }

    public ScaleAwareTransformation TrafoScaled { get; set; }

    public JobElementPanel Data { get; set; }

    public ExecutionTimeState ExecutionTimeState { get; set; }

    public int Generation { get; set; }

    public HashSet<BaseScanController> ScanControllers { get; set; } = new HashSet<BaseScanController>();

    public int ElementIndex { get; set; }

    /// <summary>The drawn lines in field coordinates, used for the time estimation.</summary>
    public List<(dvec3 From, dvec3 To)> LineSegments { get; set; }
}
