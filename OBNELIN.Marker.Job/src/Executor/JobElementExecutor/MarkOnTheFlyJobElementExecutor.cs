/*
 * Prepares the mark-on-the-fly head or tail list for a MOTF job element and runs the first
 * allocated list; rebuilding does nothing and the bounding box is null. A trigger profile that
 * lacks a stop position gets one computed on a copy. The inputs are the scan controller's field
 * size, its MOTF margin, MarkOnTheFlyMinSegmentWidth and the primary decoder azimuth.
 */
using System;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.Job.Executor.JobElementExecutor
{
	/// <summary>
	/// Job element executor for MarkOnTheFly JobElements
	/// </summary>
	internal class MarkOnTheFlyJobElementExecutor : BaseJobElementExecutor
	{
		#region Properties

		protected internal double MarkOnTheFlyMinSegmentWidth { get; set; }
		#endregion
		#region Protected

		#region -- Rebuild & execute

		protected override void DoRebuild()
		{
		}

		/// <summary>
		/// Returns Guid.Empty when the element is neither a head nor a tail.
		/// </summary>
		protected override Guid DoPrepareLists(int itemOffset = 0, int itemCount = int.MaxValue)
		{
			var joe = ProcessingHolder.JobElementHolder.JobElement;
			var listGuid = Guid.Empty;

			if (joe is MarkOnTheFlyHeadJobElement headJobElement)
			{
				var motfTriggerProfile = ResolveMotfProfile(headJobElement.MotfTriggerProfile);
				listGuid = ScanController.PrepareMarkOnTheFlyHead(motfTriggerProfile, ParentListGuid);
			}

			if (joe is MarkOnTheFlyTailJobElement tailJobElement)
			{
				var motfTriggerProfile = ResolveMotfProfile(tailJobElement.MotfTriggerProfile);
				listGuid = ScanController.PrepareMarkOnTheFlyTail(motfTriggerProfile, ParentListGuid);
			}

			return listGuid;
		}

		protected override void DoExecute()
		{
			var listId = AllocationInfo.ListIDs[0];

			ScanController.ExecuteList(listId, true, CancellationToken);
			JobElementExecuteListCalledDelegate?.Invoke(JobElement);
		}

		#endregion

		protected internal override VectorGraphicElement.Cuboid GetBoundingBox(GlmSharp.dmat4 transformation)
		{
			return null;
		}
		#endregion

		private MarkOnTheFlyTriggerProfile ResolveMotfProfile(MarkOnTheFlyTriggerProfile profile)
		{
			// A profile that already has a stop position is used as it is; otherwise the position
			// is computed on a new instance, not on the profile passed in.
			if (profile.StopMotfPosition.HasValue) return profile;
			var otheProfile = new MarkOnTheFlyTriggerProfile().CopyFrom(profile);
			otheProfile.UpdateStopMotfPosition(ScanController.FieldSize, ScanController.MotfProfile.Margin, MarkOnTheFlyMinSegmentWidth,
				ScanController.MotfProfile.PrimaryMotfDecoder.Direction.Azimuth);
			return otheProfile;
		}
	}
}
