namespace OBNELIN.Marker.VectorGraphicElement.Filling;

using GlmSharp;
using Clipper2Lib;

/// <summary>
/// This filling profile fills a shape with contours.
/// 
/// Vector graphic geometries are not polygons but a net of graphic entities with attributes.
/// It is therefore not possible to generate inset filling directly. 
/// 
/// Instead, the shape is reduced via the <see cref="Clipper2Lib.ClipperOffset"/> Algorithm.
/// Paths with closed <see cref="Clipper2Lib.EndType"/> are converted to polygons first.
/// </summary>
public class InsetFillingProfile : BaseFillingProfile
{
    /// <summary>
    /// Pitch specifying how much the shape should be reduced after each step.
    /// Same as <see cref="ClipperOffset"/> delta.
    /// </summary>
    public double Pitch { get; set; } = 1000d;

    /// <summary>
    /// Indicates whether the filler should start at the outside and process to the inside.
    /// </summary>
    public bool Inbound { get; set; } = true;
    
    /// <summary>
    /// The default join type is Miter.
    /// </summary>
    public InsetFillingProfile()
    {
        // The base class's join type is replaced so contours get sharp corners unless another type
        // is set.
        JoinType = JoinType.Miter;
    }

    public override Type FillerType => typeof(InsetFiller);

    /// <summary>
    /// Null if contours are repeated until no contours are left or pitch is negative.
    /// Specific number of repetitions if trophy filling is desired.
    /// </summary>
    public int? NumberOfInsets { get; set; }
}
