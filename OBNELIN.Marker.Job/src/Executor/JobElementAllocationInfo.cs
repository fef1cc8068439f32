/*
 * Holds an executor's list-allocation request and its result: how many lists it needs and from
 * which pool type, the list ids it was given, and the per-list limits and timing values used while
 * preparing lists. `AutomationJobElementExecutor` reads `ListIDs[0]` when it executes and writes
 * `MasterId` into its parent's info when it handles job settings.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.Job.Executor
{
    internal class JobElementAllocationInfo
    {
        /// <summary>
        /// Set to the instruction id returned by the matching job-settings automation, so later
        /// content is prepared into that master list.
        /// </summary>
        public Guid MasterId { get; set; } = Guid.Empty;
        public int ReqLists { get; set; } = 0;
        public PoolType ReqPoolType { get; set; } = PoolType.Static;
        public bool LockLists { get; set; } = false;
        public long ListUnlockTSC { get; set; } = 0;

        /// <summary>
        /// Filled from a `ListPool`, whose `Acquire` hands out ids in FIFO order; executors that
        /// run a single list use index 0.
        /// </summary>
        public List<int> ListIDs { get; set; } = new List<int>();
        public int ExecutorID { get; set; } = -1;
        public JobElementExecutor.RepeatMode RepeatMode { get; set; } = JobElementExecutor.RepeatMode.Trigger;

        public int MaxPointsPerList { get; set; } = 20000;
        public int MinPointsPerList { get; set; } = 100;
        public int ExecutionTimeFirstList { get; set; } = 2000;
        public int ExecutionTimeSubsequentList { get; set; } = 1800;
        public int MaxScanlinesPerList { get; set; } = int.MaxValue;
        public JobElementExecutor.ExecutorOptions ExecutorOptions { get; set; } = JobElementExecutor.ExecutorOptions.None;

        public IList<VectorGraphicLayer> CombinedLayers { get; } = new List<VectorGraphicLayer>();
    };
}
