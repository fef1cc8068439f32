using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Job.Executor.FlowManagement;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;

namespace OBNELIN.Marker.Job.Executor
{
    /// <summary>
    /// Job executor that runs the job on each of its scan controllers in a thread of its own; on
    /// each controller the job's element executors are coordinated by a JobElementExecutorCoordinator.
    /// A run that ignores the scan controllers (a dry run) passes them on without sending them
    /// anything, so the statistics are counted per controller; a job without any runs once with none.
    /// </summary>
    public abstract class BaseThreadCoordinatedJobExecutor : BaseJobExecutor
    {
        private Func<Type, BaseJobElementExecutor> _jobElementExecutorFactory;
        private IConfigurationManager _configurationManager;

        protected BaseThreadCoordinatedJobExecutor()
        {
            InjectDependencies();
        }

        private void InjectDependencies()
        {
            _jobElementExecutorFactory = InstanceResolver.Create<Func<Type, BaseJobElementExecutor>>();
            _configurationManager = InstanceResolver.Create<IConfigurationManager>();
        }

        protected internal override void Run(JobDefinition jobDefinition, string variableScopeName)
        {
            var profile = JobExecutorProfile;
            var cancellationToken = CancellationTokenSource?.Token ?? CancellationToken.None;
            var workspaceConfiguration = string.IsNullOrWhiteSpace(jobDefinition.WorkspaceConfiguration)
                ? null
                : _configurationManager?.LoadWorkspaceConfigurations().FirstOrDefault(x => x.Name == jobDefinition.WorkspaceConfiguration);

            IList<BaseScanController> scanControllers = jobDefinition.GetScanControllers().ToList();
            if (!scanControllers.Any() && profile.IgnoreScanController) scanControllers.Add(null);
            if (!scanControllers.Any()) throw new ApplicationException($"The job '{jobDefinition.Label}' has no scan controller to run on.");

            // A job that names no workspace configuration runs on its own scan controllers, each
            // one marking in its own field.
            workspaceConfiguration ??= new WorkspaceConfiguration
            {
                ScanControllers = scanControllers.Where(x => x != null)
                    .Select(x => new WorkspaceConfiguration.ScanControllerSettings { Name = x.PluginMetadata.ShortLabel, IsEnabled = true, FieldSize = x.FieldSize })
                    .ToList()
            };

            profile.OptimizationSettings ??= jobDefinition.ExecutionOptimization;
            lock (profile.RunScanControllers)
            {
                profile.RunScanControllers.Clear();
                profile.RunScanControllers.UnionWith(scanControllers.Where(x => x != null));
            }
            profile.JobStatisticsMap.Clear();

            // An on-card run repeats on the card: each scan controller's job settings prepare the
            // master list that wraps the job's content and loops it, so the job's flow makes one
            // pass; with dynamic content and no endless limit the flow makes the passes and the
            // list runs once (JobMasterFlowJobElement.GetCounter). Any other run has no settings;
            // each run replaces the settings of the one before.
            var zeroPowerAfterExecution = !profile.IgnoreZeroPowerAfterExecution && _configurationManager?.LoadApplicationConfiguration().ZeroPowerAfterExecution == true;
            jobDefinition.InternalMasterJobElementHolder.Prepend(scanControllers.Where(x => x != null && profile.IsSingleList).Select(x =>
            {
                var jobElementHolder = new JobElementHolder();
                jobElementHolder.SetJobElement(new JobSettingsAutomation
                {
                    Controller = x,
                    Executions = jobDefinition.HasDynamicChild && !(profile.MaxExecutions < 0) ? 1 : profile.MaxExecutions ?? (jobDefinition.Repeat ? -1 : jobDefinition.Executions),
                    ProvideInfiniteLoopExit = profile.ProvideInfiniteLoopExit,
                    ZeroPowerAfterExecution = zeroPowerAfterExecution,
                    CorrectionFileIndex = jobDefinition.CorrectionFileIndex
                });
                return jobElementHolder;
            }).ToList());

            var scanControllerTieBreaker = new ScanControllerTieBreaker();
            using var loopIterationBarrier = profile.LoopIterationSync && scanControllers.Count > 1 ? new Barrier(scanControllers.Count) : null;
            OnRunJobStarted();
            try
            {
                var tasks = scanControllers
                    .Select(scanController => Task.Factory.StartNew(() => RunOnScanController(jobDefinition, scanController, workspaceConfiguration, scanControllerTieBreaker, variableScopeName, loopIterationBarrier, cancellationToken), TaskCreationOptions.LongRunning))
                    .ToArray();
                try
                {
                    Task.WaitAll(tasks);
                }
                catch (AggregateException exception)
                {
                    // A cancelled run ends as an abort, which the callers tell from an error.
                    var innerException = exception.Flatten().InnerExceptions.First();
                    if (innerException is OperationCanceledException || cancellationToken.IsCancellationRequested)
                        throw new ExecutionAbortedException("The job execution was aborted.", innerException);
                    ExceptionDispatchInfo.Capture(innerException).Throw();
                }
            }
            finally
            {
                if (profile.CalculateStatistics) jobDefinition.SetJobStatisticsMap(profile.JobStatisticsMap);
                OnRunJobEnded();
            }
        }

        private void RunOnScanController(JobDefinition jobDefinition, BaseScanController scanController, WorkspaceConfiguration workspaceConfiguration, ScanControllerTieBreaker scanControllerTieBreaker, string variableScopeName, Barrier loopIterationBarrier, CancellationToken cancellationToken)
        {
            var coordinator = new JobElementExecutorCoordinator(jobDefinition, JobExecutorProfile, scanController, workspaceConfiguration,
                _jobElementExecutorFactory, PrepareJobElementExecutor, scanControllerTieBreaker, variableScopeName, cancellationToken, loopIterationBarrier);
            try
            {
                coordinator.Run();
            }
            finally
            {
                // A controller that is done (or failed) no longer holds the others up.
                loopIterationBarrier?.RemoveParticipant();
                JobExecutorProfile.ExecutorFinishedDelegate?.Invoke(this, new ExecutorFinishedEventArgs { ScanController = scanController });
            }
        }

        /// <summary>
        /// Hands the executor's events to this job executor's events.
        /// </summary>
        private void PrepareJobElementExecutor(BaseJobElementExecutor jobElementExecutor)
        {
            jobElementExecutor.JobElementSetListCalledDelegate = OnJobElementSetListCalled;
            jobElementExecutor.JobElementExecuteListCalledDelegate = OnJobElementExecuteListCalled;
            jobElementExecutor.CancelExecutionDelegate = () => CancellationTokenSource?.Cancel();
        }
    }
}
