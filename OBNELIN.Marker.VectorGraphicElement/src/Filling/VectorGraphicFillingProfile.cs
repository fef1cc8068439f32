/*
 * Holds settings for a pattern fill built from vector graphic paths, and reports
 * VectorGraphicFiller as its filler type. The source paths start as an empty list, and the
 * placement, scale, rotation and point options have fixed defaults.
 */
using System;
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.VectorGraphicElement.Filling;

public class VectorGraphicFillingProfile : BasePatternFillingProfile
{
    public override Type FillerType => typeof(VectorGraphicFiller);
    public string? FilePath { get; set; }
    public IList<VectorGraphicPath> FillingPaths { get; set; } =
        new List<VectorGraphicPath>();
    public dvec2 Offset { get; set; }
    /// <summary>
    /// Nullable, so an unset size stays distinct from any numeric size, including zero.
    /// </summary>
    public double? ScaleSize { get; set; }
    public double Rotation { get; set; }
    public double UnitScale { get; set; } = 1000d;
    public bool Center { get; set; } = true;
    public bool Embed { get; set; }
    public int NumberOfPoints { get; set; } = 100;
    public double CollinearityDistance { get; set; } = 100;
}
