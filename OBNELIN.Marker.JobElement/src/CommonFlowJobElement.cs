using System;
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.DependencyFactory;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Runs one pass of a flow: hands each child holder, in order, to the flow with the process
    /// configuration of this pass, which is the flow's process configuration followed by the
    /// flow's holder and element matrices and the pass's local one.
    /// </summary>
    public class CommonFlowJobElement
    {
        public Guid OwnerID { get; set; }

        public event Action<ProcessingHolder, JobElementHolder, MarkableConfiguration, Guid, int?> LocalChildJobElementIsAvailable;

        public void Execute(ProcessingHolder processingHolder, MarkableConfiguration processMarkableConfiguration, MarkableConfiguration localProcessConfiguration, IEnumerable<JobElementHolder> jobElements, int? maxFlowJobElementExecutions)
        {
            var flowHolder = processingHolder.JobElementHolder;
            var passConfiguration = InstanceResolver.Create<MarkableConfiguration>().CopyFrom(processMarkableConfiguration);
            passConfiguration.ModelMatrix = processMarkableConfiguration.ModelMatrix * flowHolder.MarkableConfiguration.ModelMatrix *
                                            ((flowHolder.JobElement as ITransformable)?.MarkableConfiguration.ModelMatrix ?? dmat4.Identity) *
                                            (localProcessConfiguration?.ModelMatrix ?? dmat4.Identity);
            if (localProcessConfiguration?.MarkerProfile.BitMaskOverride != null)
                passConfiguration.MarkerProfile.BitMaskOverride = localProcessConfiguration.MarkerProfile.BitMaskOverride;

            foreach (var jobElementHolder in jobElements)
                LocalChildJobElementIsAvailable?.Invoke(processingHolder, jobElementHolder, passConfiguration, OwnerID, maxFlowJobElementExecutions);
        }
    }
}
