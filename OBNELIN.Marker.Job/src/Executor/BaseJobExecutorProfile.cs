using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Job.Executor.JobElementExecutor;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;

namespace OBNELIN.Marker.Job.Executor
{
    public abstract class BaseJobExecutorProfile
    {
        public abstract Type JobExecutorType { get; }

        public int? MaxExecutions { get; set; }
        public bool IsSingleList { get; set; } = false;
        /// <summary>
        /// Defaults to one executor per logical processor of the machine.
        /// </summary>
        public int ConcurrentExecutors { get; set; } = Environment.ProcessorCount;

        public bool IgnoreDynamicContentUpdate { get; set; } = false;
        public bool IgnoreCondition { get; set; } = false;
        public bool IgnoreNonActiveLayers { get; set; } = false;
        public bool IgnoreZeroPowerAfterExecution { get; set; } = false;
        public PreviewMode PreviewMarkingMode { get; set; }
        public double? PreviewSpeed { get; set; } = null;

        /// <summary>
        /// A flags value. By default all four stages are combined, so a normal run goes through
        /// each of them.
        /// </summary>
        public ExecutorOptions ExecutorOptions { get; set; } =
                ExecutorOptions.Rebuild | ExecutorOptions.Prepare | ExecutorOptions.Set |
                ExecutorOptions.Execute;

        /// <summary>
        /// Each filter set works together with its ListType property. A HashSet keeps each entry
        /// once, using that type's equality.
        /// </summary>
        public ISet<Type> Filters { get; } = new HashSet<Type>();
        public ListType FilterType { get; set; } = ListType.None;

        public ISet<BaseJobElement> JobElementFilters { get; } = new HashSet<BaseJobElement>();
        public ListType JobElementFilterType { get; set; } = ListType.None;

        public ISet<BaseVectorGraphicElement> VectorGraphicElementFilters { get; } = new HashSet<BaseVectorGraphicElement>();
        public ListType VectorGraphicElementFilterType { get; set; } = ListType.None;

        /// <summary>
        /// Maps an int key to a PoolType. Each key holds a single entry, so adding an existing key
        /// replaces or rejects it depending on how the map is written.
        /// </summary>
        public IDictionary<int, PoolType> ListPoolMap { get; } = new Dictionary<int, PoolType>();

        public EventHandler<ProcessingStageFinishedEventArgs> ProcessingStageFinishedHandler { get; set; }
        public EventHandler<ExecutorFinishedEventArgs> ExecutorFinishedDelegate { get; set; }

        public bool SupportsDynamicContent { get; set; } = true;
        public bool IgnoreScanController { get; set; } = false;
        public bool CalculateStatistics { get; set; } = false;
        public bool LoopIterationSync { get; set; } = false;
        public bool ProvideInfiniteLoopExit { get; set; } = false;
        public bool DisableLog { get; set; } = false;

        /// <summary>
        /// Concurrent so that statistics can be added per key from several executor threads at once
        /// without outside locking.
        /// </summary>
        internal ConcurrentDictionary<string, JobStatistics> JobStatisticsMap { get; } = new ConcurrentDictionary<string, JobStatistics>();
        /// <summary>
        /// Tuple of thread ID, executor identifier, waittype, thread ID, executor identifier and waittype, where the first thread and
        /// executor must wait with the defined waittype until after the second thread and executor. Waittype can be None, BeforePreloadOnly,
        /// AfterPreloadOnly, BeforeAndAfterPreloadOnly or Full. E.g. (2, "default", WaitType.None, 1, "default", WaitType.None) would mean
        /// that the second, default executor should wait until after the first, default executor.
        /// The primary purpose is to make it possible to check for marking colisions on the optical axis in different jobs on different
        /// executors (optical axes) per thread.
        /// </summary>
        public ISet<(int, string, WaitType, int, string, WaitType)> ThreadWaits { get; private set; } =
                new HashSet<(int, string, WaitType, int, string, WaitType)>();
        public bool PrepareJobValidation { get; set; } = false;
        public bool SyncProcessTransformationQueue { get; set; } = false;
        internal OptimizationSettings OptimizationSettings { get; set; }

        /// <summary>
        /// The scan controllers the latest run with this profile marks on.
        /// </summary>
        internal ISet<BaseScanController> RunScanControllers { get; } = new HashSet<BaseScanController>();

        /// <summary>
        /// True while a scan controller of the latest run (a preview) still executes its lists.
        /// </summary>
        public bool IsPreviewRunning
        {
            get
            {
                lock (RunScanControllers)
                {
                    return RunScanControllers.Any(x => x.IsExecutionInProgress());
                }
            }
        }

        /// <summary>
        /// Ends a preview run: its scan controllers leave the job loop, and one that still
        /// executes aborts.
        /// </summary>
        public void StopPreview()
        {
            lock (RunScanControllers)
            {
                foreach (var scanController in RunScanControllers)
                {
                    scanController.EnableJobLoop(false);
                    if (scanController.IsExecutionInProgress()) scanController.AbortExecution();
                }
                RunScanControllers.Clear();
            }
        }

        protected BaseJobExecutorProfile()
        {
        }

        /// <summary>
        /// Copies the source's settings onto this profile and returns this instance so calls can be
        /// chained.
        /// </summary>
        public BaseJobExecutorProfile CopyFrom(BaseJobExecutorProfile source)
        {
            MaxExecutions = source.MaxExecutions;
            ConcurrentExecutors = source.ConcurrentExecutors;
            IsSingleList = source.IsSingleList;
            SupportsDynamicContent = source.SupportsDynamicContent;
            IgnoreDynamicContentUpdate = source.IgnoreDynamicContentUpdate;
            IgnoreCondition = source.IgnoreCondition;
            IgnoreScanController = source.IgnoreScanController;
            IgnoreNonActiveLayers = source.IgnoreNonActiveLayers;
            IgnoreZeroPowerAfterExecution = source.IgnoreZeroPowerAfterExecution;
            PreviewMarkingMode = source.PreviewMarkingMode;
            PreviewSpeed = source.PreviewSpeed;
            ExecutorOptions = source.ExecutorOptions;
            FilterType = source.FilterType;
            JobElementFilterType = source.JobElementFilterType;
            VectorGraphicElementFilterType = source.VectorGraphicElementFilterType;
            // Delegates are assigned by reference, so both profiles invoke the same handlers.
            ProcessingStageFinishedHandler = source.ProcessingStageFinishedHandler;
            ExecutorFinishedDelegate = source.ExecutorFinishedDelegate;
            LoopIterationSync = source.LoopIterationSync;
            ProvideInfiniteLoopExit = source.ProvideInfiniteLoopExit;
            PrepareJobValidation = source.PrepareJobValidation;
            SyncProcessTransformationQueue = source.SyncProcessTransformationQueue;
            OptimizationSettings = source.OptimizationSettings;
            CalculateStatistics = source.CalculateStatistics;
            DisableLog = source.DisableLog;
            // The collection properties are get-only, so their contents are copied into this
            // profile's existing instances and the two profiles never share a collection object.
            Filters.CopyFrom(source.Filters);
            JobElementFilters.CopyFrom(source.JobElementFilters);
            VectorGraphicElementFilters.CopyFrom(source.VectorGraphicElementFilters);
            ListPoolMap.CopyFrom(source.ListPoolMap);
            JobStatisticsMap.CopyFrom(source.JobStatisticsMap);
            // The set is emptied before the source entries are added, so afterwards it holds
            // exactly the source's waits and none of its own earlier ones.
            ThreadWaits.Clear();
            ThreadWaits.AddRange(source.ThreadWaits);

            return this;
        }
    }
}
