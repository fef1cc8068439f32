using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Shared;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// A markable poly line.
/// </summary>
[PluginMetadata("PolyLine", "Simple polyline", @"MarkablePolyline.cs")]
public class MarkablePolyLine : BaseMarkableVectorGraphic
{
    /// <summary>
    /// A list of points routing the line.
    /// </summary>
    public IList<dvec3> Points { get; }

    /// <inheritdoc />
    public MarkablePolyLine()
    {
        Points = new List<dvec3>();
    }

    /// <inheritdoc/>
    public override void Initialize() => BuildContent();

    /// <inheritdoc />
    [OnDeserializing]
    internal void OnDeserializingMethod(StreamingContext context)
    {
        // Points is get-only and is only cleared here, never replaced, before deserialization
        // fills it, so the same list instance is reused.
        Points.Clear();
    }

    /// <inheritdoc />
    protected override void BuildContent()
    {
        lock (DirtyFlagLocker)
        {
            Logger.Debug($"Rebuilding poly line '{PluginMetadata.ShortLabel}' with center at {MarkableConfiguration.Offset}");
            // Fewer than two points give no line. The method returns before any layer is added, so
            // nothing is drawn.
            if (Points.Count < 2) return;

            var path = VectorGraphicEngine.AddLayer().AddPath(Points[0], false, false);
            for (int i = 1; i < Points.Count; i++) path.LineTo(Points[i]);
        }
    }

    /// <summary>
    /// Adds a point to the poly line.
    /// </summary>
    /// <param name="point">The point to be added.</param>
    public void AddPoint(dvec3 point)
    {
        Points.Add(point);
        IsDirty = true;
    }

    /// <summary>
    /// Adds a range of point to the poly line.
    /// </summary>
    /// <param name="points">The points to be added.</param>
    public void AddPoints(IList<dvec3> points)
    {
        // AddRange on an IList relies on an extension method; it is not a List member.
        Points.AddRange(points);
        IsDirty = true;
    }

    /// <summary>
    /// Removes all points.
    /// </summary>
    public void ClearPoints()
    {
        Points.Clear();
        IsDirty = true;
    }

    /// <summary>
    /// Inserts a point at a given position.
    /// </summary>
    /// <param name="index">Positional index.</param>
    /// <param name="point">The point to be inserted.</param>
    public void InsertPoint(int index, dvec3 point)
    {
        Points.Insert(index, point);
        IsDirty = true;
    }

    /// <summary>
    /// Inserts a range of points at a given position.
    /// </summary>
    /// <param name="index">Positional index.</param>
    /// <param name="points">The points to be inserted.</param>
    public void InsertPoints(int index, IList<dvec3> points)
    {
        int offset = 0;
        foreach (var point in points)
        {
            // Each point goes in one slot after the previous one, so the inserted range keeps its
            // order starting at index.
            Points.Insert(index + offset, point);
            offset += 1;
        }
        IsDirty = true;
    }

    /// <summary>
    /// Removes a point.
    /// </summary>
    /// <param name="point">Point to be removed.</param>
    public void RemovePoint(dvec3 point)
    {
        // Only the first point equal to the given value is removed. The element is marked dirty
        // even when no point matched.
        Points.Remove(point);
        IsDirty = true;
    }
    
    /// <summary>
    /// Removes a range of points.
    /// </summary>
    /// <param name="index">Zero-based index of the first point to be removed.</param>
    /// <param name="count">Number of points to be removed.</param>
    public void RemovePointRange(int index, int count)
    {
        // Removing from the end backwards keeps the lower indices of the range valid while items
        // shift down.
        for (int i = count - 1; i >= 0; i--) Points.RemoveAt(index + i);
        IsDirty = true;
    }

    /// <summary>
    /// Removes a point at a given position.
    /// </summary>
    /// <param name="index">Positional index.</param>
    public void RemovePointAt(int index)
    {
        Points.RemoveAt(index);
        IsDirty = true;
    }

    /// <inheritdoc/>
    protected override Control? DoShowUI(JobElementHolder jobElementHolder, string id) => null;

    /// <inheritdoc/>
    protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView) { }
}
