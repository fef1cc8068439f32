using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// The estimated execution of a job on one scan controller: the statistics of each job
    /// element, in the order they run.
    /// </summary>
    public class JobStatistics
    {
        private readonly List<JobElementStatistics> _jobElementStatistics = new List<JobElementStatistics>();

        public IList<JobElementStatistics> JobElementStatistics => _jobElementStatistics;

        private readonly List<ElementStatistics> _elementStatistics = new List<ElementStatistics>();

        public JobStatistics()
        {
        }

        /// <summary>Statistics of a workspace render, started with its first element.</summary>
        public JobStatistics(ElementStatistics elementStatistics)
        {
            _elementStatistics.Add(elementStatistics);
            ExecutionTimeState = elementStatistics.ElementStatisticsMap.Values.DefaultIfEmpty(ExecutionTimeState.Inactive).Min();
        }

        public IList<ElementStatistics> ElementStatistics => _elementStatistics;

        /// <summary>How far the time estimation of the rendered elements has come.</summary>
        public ExecutionTimeState ExecutionTimeState { get; private set; } = ExecutionTimeState.Inactive;

        /// <summary>Takes in the state of another rendered element; returns these statistics.</summary>
        public JobStatistics Update(JobElementExecutionStatus executionStatus)
        {
            ExecutionTimeState = executionStatus.ExecutionTimeState;
            return this;
        }

        public int JobElementCount => _jobElementStatistics.Count;

        public double EndlessMotfBeltSpeed { get; set; }

        public string ListHash { get; set; }

        /// <summary>
        /// Where the first element starts and the last one ends, as far as known.
        /// </summary>
        public dvec3? FirstPosition { get; set; }

        public dvec3? LastPosition { get; set; }

        public void AddStatistics(JobElementStatistics jobElementStatistics) => _jobElementStatistics.Add(jobElementStatistics);

        public TimeSpan GetExecutionTime() => _jobElementStatistics.Aggregate(TimeSpan.Zero, (sum, x) => sum + x.GetExecutionTime());
    }
}
