using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>
/// The visibility and lock state a 2D workspace keeps for one markable job element, next to the
/// tree's view model; Parent is the state of the element's parent holder.
/// </summary>
public class ROVectorGraphicKeyDataViewModel2D
{
    public JobElementHolder Holder { get; set; }

    public ROVectorGraphicKeyDataViewModel2D Parent { get; set; }

    public bool IsVisible { get; set; } = true;

    public bool IsLocked { get; set; }

    /// <summary>The state of an element not met before: visible and unlocked.</summary>
    public static ROVectorGraphicKeyDataViewModel2D Initial(BaseMarkableJobElement jobElement) =>
        new ROVectorGraphicKeyDataViewModel2D { Holder = jobElement.JobElementHolder };
}
