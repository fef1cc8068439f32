namespace OBNELIN.Marker.JobElement;

/// <summary>How far the execution time estimation of a rendered job element has come.</summary>
public enum ExecutionTimeState
{
    Inactive,
    Evaluating,
    Reached
}
