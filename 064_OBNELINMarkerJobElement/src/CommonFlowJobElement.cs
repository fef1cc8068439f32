using System;
using System.Collections.Generic;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Runs one pass of a flow: hands each child holder, in order, to the flow with the process
    /// configuration of this pass, which is the flow's process configuration followed by the
    /// pass's local one.
    /// </summary>
    public class CommonFlowJobElement
    {
        public Guid OwnerID { get; set; }

        public event Action<ProcessingHolder, JobElementHolder, MarkableConfiguration, Guid, int?> LocalChildJobElementIsAvailable;

        public void Execute(ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localProcessConfiguration, IEnumerable<JobElementHolder> jobElements, int? maxFlowJobElementExecutions)
        {
            var passConfiguration = processMarkableConfiguration;
            if (localProcessConfiguration != null)
            {
                passConfiguration = InstanceResolver.Create<MarkableConfiguration>().CopyFrom(processMarkableConfiguration);
                passConfiguration.ModelMatrix = processMarkableConfiguration.ModelMatrix * localProcessConfiguration.ModelMatrix;
                if (localProcessConfiguration.MarkerProfile.BitMaskOverride != null)
                    passConfiguration.MarkerProfile.BitMaskOverride = localProcessConfiguration.MarkerProfile.BitMaskOverride;
            }

            foreach (var jobElementHolder in jobElements)
                LocalChildJobElementIsAvailable?.Invoke(processingHolder, jobElementHolder, passConfiguration, OwnerID, maxFlowJobElementExecutions);
        }
    }
}
