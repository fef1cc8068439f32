using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Job;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Events
{
    // Jobs as documents: create, open, activate, save, close, validate, execute.

    /// <summary>Payload: whether the new job replaces the active one.</summary>
    public class CreateJobEvent : PubSubEvent<bool> { }

    /// <summary>
    /// Payload: the job file to open, and a flag that the parameter finder sets for the job it loads.
    /// </summary>
    public class OpenJobEvent : PubSubEvent<(string FilePath, bool IsFlagged)>
    {
        /// <summary>Opens the file without the flag.</summary>
        public void Publish(string filePath) => Publish((filePath, false));
    }

    /// <summary>Payload: the job label to make active.</summary>
    public class ChangeActiveJobEvent : PubSubEvent<string> { }
    /// <summary>Payload: the file path and the job label to make active.</summary>
    public class ChangeActiveJobFromPathEvent : PubSubEvent<(string FilePath, string Label)> { }
    public class ActiveJobChangedEvent : PubSubEvent<JobDefinition> { }
    public class JobChangedEvent : PubSubEvent { }
    /// <summary>Payload: the new job label.</summary>
    public class JobLabelChangedEvent : PubSubEvent<string> { }
    /// <summary>Payload: the job (null for the active one) and a flag the closing job handler reads.</summary>
    public class CloseJobEvent : PubSubEvent<(JobDefinition Job, bool Flag)> { }
    public class JobClosedEvent : PubSubEvent<JobDefinition> { }
    public class AllJobsClosedEvent : PubSubEvent { }
    /// <summary>Payload: the job, the file path and a flag the save handler reads.</summary>
    public class SaveJobEvent : PubSubEvent<(JobDefinition Job, string FilePath, bool Flag)> { }
    /// <summary>Payload: true to switch to the job's root.</summary>
    public class RefreshJobEvent : PubSubEvent<bool> { }
    public class RefreshJobSettingsEvent : PubSubEvent { }
    public class JobSettingsUpdatedEvent : PubSubEvent { }
    public class JobScanControllerChangedEvent : PubSubEvent { }
    public class ConfigureJobEvent : PubSubEvent { }
    /// <summary>Payload: whether the job is shown in the workspace.</summary>
    public class ChangeJobVisibilityEvent : PubSubEvent<bool> { }
    /// <summary>Payload per job: success, the job, the short and the full validation message.</summary>
    public class JobValidationEvent : PubSubEvent<IEnumerable<(bool Success, JobDefinition Job, string Result, string FullResult)>> { }
    public class StartJobEvent : PubSubEvent { }
    public class AbortJobEvent : PubSubEvent { }
    public class DownloadJobEvent : PubSubEvent { }
    public class JobDownloadedEvent : PubSubEvent { }
    public class JobStartedEvent : PubSubEvent<(JobDefinition Job, bool IsSimulation)> { }
    public class JobFinishedEvent : PubSubEvent<(JobDefinition Job, BaseScanController Laser)> { }
    public class ExecutionErrorEvent : PubSubEvent<(JobDefinition Job, ScanControllerError? Error, BaseScanController Laser)> { }
    /// <summary>Payload: the job, the scan controller and the callback that receives its processing data.</summary>
    public class JobProcessingDataEvent : PubSubEvent<(JobDefinition Job, BaseScanController ScanController, Action<object> Reply)> { }
    public class ExecutionTimeChangedEvent : PubSubEvent { }
    /// <summary>Payload: whether the card timeout control is shown (false for the on-card executor).</summary>
    public class JobExecutorChangedEvent : PubSubEvent<bool> { }
    /// <summary>Payload: the job executor type to use.</summary>
    public class SetExecutorTypeEvent : PubSubEvent<Type> { }
    public class ExecutorTypeSetEvent : PubSubEvent<Type> { }
    /// <summary>Payload: a callback that receives the executor type in use.</summary>
    public class RequestExecutorTypeEvent : PubSubEvent<Action<Type>> { }
    /// <summary>Payload: the executor mode, as (int)ExecutorModeChangedEvent.ExecutorMode.</summary>
    public class ExecutorModeSetEvent : PubSubEvent<int> { }

    /// <summary>Payload: the executor mode now in use, as (int)ExecutorMode.</summary>
    public class ExecutorModeChangedEvent : PubSubEvent<int>
    {
        public enum ExecutorMode
        {
            AllJobs,
            ActiveJob,
        }
    }

    /// <summary>Payload: scope, mode, offset, scale and rotation of the process transformation.</summary>
    public class SetProcessTransformationEvent : PubSubEvent<(string Scope, string Mode, dvec3 Offset, dvec3 Scale, double Rotation)>
    {
        /// <summary>Sets offset, scale and rotation with the default (empty) scope and mode.</summary>
        public void Publish((dvec3 Offset, dvec3 Scale, double Rotation) transformation)
            => Publish((string.Empty, string.Empty, transformation.Offset, transformation.Scale, transformation.Rotation));
    }

    public class ProcessTransformationChangedEvent : PubSubEvent<(dvec3 Offset, dvec3 Scale, double Rotation)> { }
    public class ProcessTransformationReceivedEvent : PubSubEvent<(dvec3 Offset, dvec3 Scale, double Rotation)> { }
    public class SetGlobalScalingEvent : PubSubEvent<(double PowerScale, double SpeedScale)> { }
    public class GlobalScalingChangedEvent : PubSubEvent<(double PowerScale, double SpeedScale)> { }
}
