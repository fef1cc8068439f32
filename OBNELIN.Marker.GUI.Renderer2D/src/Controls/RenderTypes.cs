using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>What a manual draw of an element covers.</summary>
public enum RenderType
{
    All
}

/// <summary>Whether an element is processed for a single element repetition or for both kinds of mark on the fly.</summary>
public enum ProcessModusToEnableMarkOnTheFly
{
    SingleElementRepetition,
    Both
}

/// <summary>The optimizer of drawn lines; RenderType tells how an element came out.</summary>
public abstract class BaseDPOptimizer<T>
{
    public enum RenderType
    {
        NonLineExerting,
        DrawnAsPixel
    }
}

/// <summary>The vector data an element is drawn from and how it is traversed.</summary>
public class DrawInfo
{
    public DrawInfo(object data, object layer, bool traverseGraph, double reduceTravelDistanceSkeletonSize)
    {
        Data = data;
        Layer = layer;
        TraverseGraph = traverseGraph;
        ReduceTravelDistanceSkeletonSize = reduceTravelDistanceSkeletonSize;
    }

    public object Data { get; }

    public object Layer { get; }

    public bool TraverseGraph { get; }

    public double ReduceTravelDistanceSkeletonSize { get; }
}

/// <summary>What was drawn for an element (index, status, lines, data, extent) and for which scan controllers.</summary>
public class ManualDrawInformationHolder
{
    public HashSet<BaseScanController> FreeScanControllers { get; set; }

    public (int ElementIndex, JobElementExecutionStatus ExecutionStatus, List<(dvec3 From, dvec3 To)> LineSegments, object Data, RenderType RenderType) InformationHolder;
}
