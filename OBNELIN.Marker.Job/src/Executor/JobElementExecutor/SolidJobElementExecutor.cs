/*
 * Streams a multi-cross-section solid slice by slice while another task rebuilds it. RunStream
 * checks the allocation, subscribes to SliceBuilt, then starts two tasks: one acquires lists and
 * rebuilds the solid, and the other waits for those lists and then streams each slice once it is
 * ready. The two tasks coordinate through two auto-reset events, and _currentBatchStartIndex
 * serves as the streaming cursor. After both tasks end, RunStream waits for execution and wakes
 * executors waiting on each stage in turn, and DoCleanUp detaches the slice handler.
 */
using OBNELIN.Marker.JobElement;
using OBNELIN.Shared;
using slf4net;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
    internal class SolidJobElementExecutor : VectorGraphicJobElementExecutor
    {
        /// <summary>
        /// Set by OnSliceBuilt. Because it resets automatically, several builds that finish before
        /// one wait collapse into a single signal, so the stream loop rechecks slice readiness
        /// after every wakeup.
        /// </summary>
        private readonly AutoResetEvent _buildResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Released once by the rebuild task right after AcquireLists, which lets the stream task
        /// begin.
        /// </summary>
        private readonly AutoResetEvent _acquireListResetEvent = new AutoResetEvent(false);
        private Task _streamTask;
        private const int _sliceBatch = 1;
        /// <summary>
        /// Slices 0 through 4 must all be built before slice 0 is streamed; every later step needs
        /// only its own slice.
        /// </summary>
        private const int _firstSliceBatch = 5;
        /// <summary>
        /// Index of the next slice to stream; only the stream task reads and advances it.
        /// </summary>
        private int _currentBatchStartIndex = 0;

        protected override void RunStream()
        {
            // At least two lists are required, and the only mode accepted is SetOnce with Prepare,
            // Set and Execute all enabled.
            if (Executions <= 0 || AllocationInfo.ReqLists < 2)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (AllocationInfo.RepeatMode != RepeatMode.SetOnce ||
                !AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Prepare) ||
                !AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Set) ||
                !AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Execute))
            {
                throw new ArgumentException();
            }

            var jobElement = ProcessingHolder.JobElementHolder.JobElement;
            var solid = jobElement as BaseMultiCrossSectionVectorGraphic;
            if (solid == null) throw new ApplicationException("Invalid solid.");

            var id = solid.JobElementID;
            Logger?.Trace($"JobElementID={id} Executor={ExecutorId}: STREAMING");
            solid.SliceBuilt += OnSliceBuilt;
            var markableElement = (BaseMarkableJobElement)ProcessingHolder.JobElementHolder.JobElement;
            // The holder's model matrix multiplied by the element's own, computed once and applied
            // to every slice that is activated.
            var modelMatrix = ProcessingHolder.JobElementHolder.MarkableConfiguration.ModelMatrix
                              * markableElement.MarkableConfiguration.ModelMatrix;
            _streamTask = Task.Factory.StartNew(() =>
            {
                Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: ({JobElement.PluginMetadata.ShortLabel}): executor is waiting to obtain lists for streaming.");
                // This is signalled once AcquireLists returns; streaming never starts without
                // lists.
                _acquireListResetEvent.WaitOne(CancellationToken);
                // With no lists acquired there is nothing to stream into, so the task ends and
                // RunStream goes straight to its waits.
                if (!AllocationInfo.ListIDs.Any())
                {
                    return;
                }
                Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: ({JobElement.PluginMetadata.ShortLabel}): executor is done waiting to obtain lists for streaming.");
                RunStreamLists();

                while (true)
                {
                    if (CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    GetBatchIndexRange(solid, out var start, out var end);
                    // check if we missed the points for whatever reason
                    Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: ({JobElement.PluginMetadata.ShortLabel}): executor is checking for slices {start} - {end} to be ready.");
                    var nextAreReady = Enumerable.Range(start, end - start + 1)
                        .All(x => solid.HasSlice(x));
                    if (!nextAreReady)
                    {
                        Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: ({JobElement.PluginMetadata.ShortLabel}): executor is waiting for slices {start} - {end} to be ready.");
                        // Only one wait per pass. After waking, the inner loop checks whether the
                        // needed slices really exist, and if they do not, the outer loop waits
                        // again.
                        _buildResetEvent.WaitOne(CancellationToken);
                    }
                    Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: ({JobElement.PluginMetadata.ShortLabel}): executor is done waiting for slices to be ready.");

                    if (CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    var allAreDone = true;
                    while (allAreDone)
                    {
                        GetBatchIndexRange(solid, out start, out end);
                        // end is negative only when SliceCount is zero or less, so an empty solid
                        // streams nothing, and the check after this loop then ends the outer loop
                        // because cursor 0 is not below the count.
                        if (end < 0)
                        {
                            break;
                        }
                        for(int index = start; index <= end; index++)
                        {
                            if (!solid.HasSlice(index))
                            {
                                Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: ({JobElement.PluginMetadata.ShortLabel}): slice {index} is not ready..");
                                allAreDone = false;
                                break;
                            }
                        }

                        if (end >= 0 && allAreDone)
                        {
                            // we should stream the points to the next slices
                            Logger?.Trace($"Streaming {start} to {end}");
                            // Each pass activates and streams just the slice at start, including
                            // the first pass.
                            solid.ActivateSlices(start, start, modelMatrix);
                            DoRunStreamLists(true, start == 0);
                            Logger?.Trace($"Done streaming {start} to {end}");
                            // With SliceCount 3, the first range is 0 to 2 (five capped at three);
                            // slice 0 streams and the cursor moves to 1. The ranges 1 to 1 and 2
                            // to 2 then stream one slice each, and cursor 3 ends both loops.
                            _currentBatchStartIndex = _currentBatchStartIndex == 0 ? 1 : end + 1;
                            if (_currentBatchStartIndex >= solid.SliceCount)
                            {
                                break; //handle the while loop
                            }
                        }
                    }

                    if (_currentBatchStartIndex >= solid.SliceCount)
                    {
                        break; //handle the while loop
                    }
                }
            });
            // Runs alongside the stream task. Finishing AcquireLists releases the stream task, and
            // Rebuild produces the slices whose SliceBuilt events wake it.
            var rebuildTask = Task.Factory.StartNew(() =>
            {
                // Set was already required by the checks above, so lists are acquired on every run
                // that reaches this point.
                if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Set))
                {
                    AcquireLists();
                    _acquireListResetEvent.Set();
                }

                if (AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Rebuild))
                {
                    Logger?.Trace($"JobElementID={JobElement.JobElementID} Executor={ExecutorId}: ({JobElement.PluginMetadata.ShortLabel}): rebuilding solid");
                    Rebuild();
                }
            });

            // Both tasks are joined first, so the stage wakeups below happen only after streaming
            // and rebuilding have ended.
            _streamTask.Wait();
            rebuildTask.Wait();
            WaitExecution();

            WaitExecutionStart();
            WakeupExecutorsWaitingFor(WaitType.ContentDone);
            WakeupExecutorsWaitingFor(WaitType.ListAcquired);
            WakeupExecutorsWaitingFor(WaitType.ExecutionAppended);
            Logger?.Trace($"Done streaming #{ExecutorId} with lists {string.Join(",", ListGuids)}.");
            WakeupExecutorsWaitingFor(WaitType.ExecutionFinished);
            ExecutionTimeStopWatch.Stop();
        }

        private void GetBatchIndexRange(BaseMultiCrossSectionVectorGraphic solid, out int startIndex, out int endIndex)
        {
            startIndex = _currentBatchStartIndex;
            var batch = startIndex == 0 ? _firstSliceBatch : _sliceBatch;
            endIndex = Math.Min(startIndex + batch, solid.SliceCount) - 1;
        }

        private void OnSliceBuilt(int sliceIndex)
        {
            Logger?.Trace($"Unblocking stream-wait {sliceIndex}.");
            _buildResetEvent.Set();
        }

        protected override void DoRunStreamLists()
        {
            // it is done in the above
        }

        protected override void DoCleanUp()
        {
            if (ProcessingHolder.JobElementHolder.JobElement is BaseMultiCrossSectionVectorGraphic solid)
            {
                // Detaching stops the solid from signalling this executor's event once cleanup has
                // run.
                solid.SliceBuilt -= OnSliceBuilt;
            }
            base.DoCleanUp();
        }
    }
}
