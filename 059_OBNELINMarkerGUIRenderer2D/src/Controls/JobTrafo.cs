using System.Collections.Generic;
using GlmSharp;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>
/// The transformation a job element holder's render callbacks receive: the affine matrix per
/// thread, the world center last rendered and the canvas offsets keyed by rounded position.
/// </summary>
public class JobTrafo
{
    private readonly dmat4 _affine;

    public JobTrafo(dmat4 affine)
    {
        _affine = affine;
    }

    public JobTrafoData Data { get; } = new JobTrafoData();

    public Dictionary<ivec2, dvec2> Offsets { get; } = new Dictionary<ivec2, dvec2>();

    public dmat4 Trafo(int threadIndex, int threadCount) => _affine;
}

public class JobTrafoData
{
    public dvec3 CenterWorld { get; set; }
}
