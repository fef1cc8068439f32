/*
 * Rebuilds a loop flow. With no children it does nothing; otherwise it clears the abort flag, may
 * open a list for the flow, passes settings to distance sensor flows and runs the flow's Execute.
 * The list is a sub-master single list in single list mode with Prepare, or else a custom list for
 * renderable flows with Rebuild. In both cases its Guid is mapped to this holder, added to
 * PreparedLists and stored as AllocationInfo.MasterId.
 */
using System.Threading;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
	/// <summary>
	///     Job Element Executor for Flow and SubFlow Job Elements
	/// </summary>
	internal class FlowJobElementExecutor : BaseFlowJobElementExecutor
	{
		#region Protected

		#region -- Rebuild & execute

		protected override void DoRebuild()
		{
			Logger?.Trace($"JobElementID={ProcessingHolder.JobElementHolder.JobElement.JobElementID}" +
						  $" Executor={ExecutorId}: is processing its children.");
			if (ProcessingHolder.JobElementHolder.Children.Count == 0) return;

			var flow = (BaseLoopFlow)ProcessingHolder.JobElementHolder.JobElement;
			flow.IsAborted = false;

			if (IsSingleList && AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Prepare))
			{
				var ioPortCondition = ResolveIOPortCondition();
				// A flow that overrides its condition value disables the IO port condition of its
				// list.
				if (flow.HasConditionValueOverride) ioPortCondition.UseCondition = false;
				var listGuid = ScanController.PrepareSubMasterSingleList(ioPortCondition, ParentListGuid);
				ListToJobElementMap[listGuid] = ProcessingHolder;
				PreparedLists.Add(listGuid);
				AllocationInfo.MasterId = listGuid;
			}
			else if (ProcessingHolder.JobElementHolder.JobElement is BaseRenderableFlow && AllocationInfo.ExecutorOptions.HasFlag(ExecutorOptions.Rebuild))
			{
				var ioPortCondition = ResolveIOPortCondition();
				if (flow.HasConditionValueOverride) ioPortCondition.UseCondition = false;
				var listGuid = ScanController.GetCustomListGuid();
				ListToJobElementMap[listGuid] = ProcessingHolder;
				PreparedLists.Add(listGuid);
				AllocationInfo.MasterId = listGuid;
			}
			
			if (flow is BaseDistanceSensorFlow distanceSensorFlow)
			{
				distanceSensorFlow.CancellationToken = CancellationToken;
				distanceSensorFlow.IsOnCard = IsSingleList;
			}

			flow.Execute(ParentProcessingHolder, ProcessingHolder, ProcessMarkableConfiguration, OwnerID, JobExecutorProfile.MaxExecutions);
		}

		#endregion

		#endregion
	}
}
