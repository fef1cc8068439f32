using System.Collections.Concurrent;
using System.Collections.Generic;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Views;

namespace OBNELIN.Marker.GUI.Renderer2D.Services
{
	/// <summary>
	/// Maps each selected job item (holder, layer, path, metafile command) to its tree view model;
	/// registered once, shared by the job definition view model and the tree items.
	/// </summary>
	public class JobItemHolderService
	{
		/// <summary>
		/// Tree items are told apart by holder and element only: the point index of a selected
		/// metafile command picks a point of the command's one tree item.
		/// </summary>
		public static IEqualityComparer<BaseSelectedJobItem> TreeItemComparer { get; } = new JobItemComparer();

		public ConcurrentDictionary<BaseSelectedJobItem, BaseJobItemViewModel> JobItemHolderMap { get; } = new ConcurrentDictionary<BaseSelectedJobItem, BaseJobItemViewModel>(TreeItemComparer);

		private sealed class JobItemComparer : IEqualityComparer<BaseSelectedJobItem>
		{
			public bool Equals(BaseSelectedJobItem x, BaseSelectedJobItem y) =>
				ReferenceEquals(x, y) || x != null && y != null && x.GetType() == y.GetType()
				&& ReferenceEquals(x.JobElementHolder, y.JobElementHolder) && ReferenceEquals(x.SelectedElement, y.SelectedElement);

			public int GetHashCode(BaseSelectedJobItem obj) =>
				(obj.JobElementHolder?.GetHashCode() ?? 0) * 397 ^ (obj.SelectedElement?.GetHashCode() ?? 0);
		}
	}
}
