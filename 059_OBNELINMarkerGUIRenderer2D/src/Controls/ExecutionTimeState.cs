namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>How far the execution time estimation of a rendered job element has come.</summary>
public enum ExecutionTimeState
{
    Inactive,
    Evaluating,
    Reached
}
