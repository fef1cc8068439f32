using System.Collections.Generic;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;

namespace OBNELIN.Marker.Job.Validation
{
    /// <summary>
    /// One validation category: checks the job as a whole, each job element on the scan
    /// controllers it uses, and each pen of an element on each of those controllers.
    /// </summary>
    internal interface IJobValidator
    {
        void ValidateJob(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, IReadOnlyCollection<JobElementHolderAndProcessData> jehpds);

        void ValidateJobElement(JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration, List<ScanControllerAndProperties> usedScanControllers);

        void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNum, MarkerPen pen);
    }
}
