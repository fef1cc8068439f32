namespace OBNELIN.Marker.VectorGraphicElement.Filling;

using GlmSharp;
using Clipper2Lib;

/// <summary>
/// This filling profile fills a polygon shape with a spiral.
/// <see cref="SpiralFiller"/>
/// </summary>
public class SpiralFillingProfile : BasePatternFillingProfile
{
    /// <summary>
    /// Arc length in micrometers between each point of the spiral. Higher values result in more segmented arcs.
    /// </summary>
    public double ChordLength { get; set; } = 20000d;

    /// <summary>
    /// Same as <see cref="ChordLength"/>. Fix for a past typo.
    /// </summary>
    [Obsolete("Typo error. Please use ChordLength")]
    public double ChordLenght
    {
        // Forwards to ChordLength so old settings keep their value.
        get => ChordLength;
        set => ChordLength = value;
    }

    public override Type FillerType => typeof(SpiralFiller);

    public Orientation Orientation { get; set; } = Orientation.CW;

    /// <summary>
    /// Ignored. Use <see cref="Direction"/> instead.
    /// </summary>
    [Obsolete("Was never implemented. Please use Direction instead.")]
    public bool Inbound { get; set; } = true;

    /// <summary>
    /// Determines whether the spiral should be centered at the center of the path.
    /// </summary>
    public bool ShouldCenter { get; set; }

    /// <summary>
    /// Sets the angle at which the last spiral point is connected to the origin.
    /// </summary>
    public double RotationAngle { get; set; }

    /// <summary>
    /// The amount by which <see cref="RotationAngle"/> is shifted between passes.
    /// </summary>
    public double RotationAngleDelta { get; set; } = 0;
    
    /// <summary>
    /// Offsets the center of the spiral in x and y.
    /// </summary>
    public dvec2 Offset { get; set; }

    /// <summary>
    /// Each pass needs its own spiral only when the rotation changes between passes.
    /// </summary>
    public override bool IsIterationBased => Math.Abs(RotationAngleDelta) >= ErrorDelta;

    /// <summary>
    /// Whether adjacent spiral points should be connected from outside to inside or inside to outside.
    /// </summary>
    public SpiralDirection Direction { get; set; } = SpiralDirection.Outwards;
}
