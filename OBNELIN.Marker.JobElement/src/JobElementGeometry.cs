using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement;

/// <summary>
/// The geometry a workspace draws for a markable job element in one processing pass: the vector
/// graphic engine of the element.
/// </summary>
public class JobElementGeometry : IDisposable
{
    public JobElementGeometry(VectorGraphicEngine vectorGraphicEngine)
    {
        VectorGraphicEngine = vectorGraphicEngine;
    }

    public VectorGraphicEngine VectorGraphicEngine { get; private set; }

    /// <summary>From start to end of each path of the engine, transformed by trafo.</summary>
    public List<(dvec3 From, dvec3 To)> ToLineSegments(dmat4 trafo) =>
        VectorGraphicEngine?.Layers
            .SelectMany(layer => layer.Paths)
            .Select(path => ((trafo * new dvec4(path.Location, 1)).xyz, (trafo * new dvec4(path.EndPoint, 1)).xyz))
            .ToList() ?? new List<(dvec3 From, dvec3 To)>();

    /// <summary>Lets go of the engine; the engine itself stays the element's.</summary>
    public void Dispose() => VectorGraphicEngine = null;
}
