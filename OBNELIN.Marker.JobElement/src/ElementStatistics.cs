using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement;

/// <summary>
/// The execution time estimation of the job elements of one render generation: the state of
/// each holder and the holders whose run time counts.
/// </summary>
public class ElementStatistics
{
    public int Generation { get; set; }

    public Dictionary<JobElementHolder, ExecutionTimeState> ElementStatisticsMap { get; set; } = new Dictionary<JobElementHolder, ExecutionTimeState>();

    public List<JobElementHolder> JobElementHolderList { get; set; } = new List<JobElementHolder>();

    public double TotalDuration { get; set; }
}
