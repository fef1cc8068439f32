using GlmSharp;

namespace OBNELIN.Marker.JobElement;

/// <summary>A model matrix together with the field-to-canvas scale it was drawn at.</summary>
public class ScaleAwareTransformation
{
    public ScaleAwareTransformation(dmat4 trafo, dvec2 scale)
    {
        Trafo = trafo;
        Scale = scale;
    }

    public dmat4 Trafo { get; }

    public dvec2 Scale { get; }

    /// <summary>The matrix as drawn: the model matrix scaled by the canvas scale in X and Y.</summary>
    public dmat4 ScaledTrafo => dmat4.Scale(Scale.x, Scale.y, 1) * Trafo;
}
