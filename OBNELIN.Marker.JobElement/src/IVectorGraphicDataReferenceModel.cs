namespace OBNELIN.Marker.JobElement;

/// <summary>
/// The vector data a workspace draws an element from and the settings it traverses it with.
/// </summary>
public interface IVectorGraphicDataReferenceModel
{
    /// <summary>The vector graphic engine of the element; null when it has none.</summary>
    object ReferenceModelVectorGraphicData { get; }

    /// <summary>The layer drawn alone, or null for all layers.</summary>
    object Layer { get; }

    bool TraverseGraph { get; }

    double ReduceTravelDistanceSkeletonSize { get; }
}
