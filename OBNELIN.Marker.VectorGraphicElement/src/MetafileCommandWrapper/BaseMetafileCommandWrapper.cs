using System;
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SkiaSharp;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommandWrapper;

/// <summary>
/// Base class that implements the appending to a path.
/// </summary>
internal abstract class BaseMetafileCommandWrapper
{
    #region Properties

    /// <summary>
    /// Indicates whether the arrows have been computed yet or not.
    /// </summary>
    protected bool AreArrowsReady { get; set; }

    protected bool AreSharpCornersReady { get; set; }

    /// <summary>
    /// A tolerance in radians for treating an angle as zero or as a full turn.
    /// </summary>
    protected double Delta { get; private set; }

    /// <summary>
    /// List containing data to draw arrows within a path.
    /// </summary>
    protected IList<(dvec2, dvec2)> Arrows { get; }

    /// <summary>
    /// Save the tranformataed positions of sharp corners along a path.
    /// </summary>
    protected (IList<(double directionInRad, dvec2 position)> corners, double headingInRad) SharpCornersTuple { get; set; }

    /// <summary>
    /// The list is created empty and never filled by the shown code.
    /// </summary>
    internal IList<dvec2> Drills { get; }

    internal CartesianAxis Projection { get; set; }

    /// <summary>
    /// A matrix without the rotation applied
    /// </summary>
    internal dmat4 UnrotatedMatrix { get; set; }
    #endregion

    #region Ctor

    protected BaseMetafileCommandWrapper()
    {
        Arrows =  new List<(dvec2, dvec2)>();
        // Starts with no corners and a heading of 0 radians.
        SharpCornersTuple = ((IList<(double directionInRad, dvec2 position)>)new List<(double, dvec2)>(), 0.0);
        Drills = new List<dvec2>();
        Delta = 0.000005;
    }

    #endregion

    #region IMetafileCommandWrapper

    public abstract void AddToPath(SKPath path, dmat4 trafo, dvec2 scale,double rotation, IDictionary<int, dvec3> offsetMap);

    /// <summary>
    /// Gives the transformed arrow data.
    /// </summary>
    /// <param name="trafo">The trafo.</param>
    /// <returns>List of spatial points and directions of the arrow within the path.</returns>
    public IList<(dvec2 spatialPosition, dvec2 arrowDirection)> GetArrows(dmat4 trafo)
    {
        // The ready flags are set after the first calculation, so later calls return the same
        // list without appending again.
        if (!AreArrowsReady)
        {
            CalculateArrows(trafo);
            AreArrowsReady = true;
        }
        return Arrows;
    }

    /// <summary>
    /// Gives the transformed sharp corners positions and heading along the path.
    /// </summary>
    /// <param name="trafo">The trafo.</param>
    /// <returns>List of spatial points where a sharp corner is around, and heading value in radiant.</returns>
    public (IList<(double directionInRad, dvec2 position)> corners, double headingInRad) GetSharpCorners(dmat4 trafo)
    {
        if (!AreSharpCornersReady)
        {
            CalculateSharpCorners(trafo);
            AreSharpCornersReady = true;
        }
        return SharpCornersTuple;
    }

    /// <summary>
    /// Calculates the transformed arrows of a path.
    /// </summary>
    protected abstract void CalculateArrows(dmat4 trafo);

    /// <summary>
    /// Calculates the transformed corner positions of a path.
    /// </summary>
    /// <param name="trafo">The trafo.</param>
    protected abstract void CalculateSharpCorners(dmat4 trafo);

    public BaseMetafileCommand MetafileCommand { get; set; }

    public Func<dvec3, SKPoint> TransformPointDelegate { get; set; }
    #endregion
}
