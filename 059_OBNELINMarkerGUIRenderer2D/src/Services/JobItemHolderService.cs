using System.Collections.Concurrent;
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
		public ConcurrentDictionary<BaseSelectedJobItem, BaseJobItemViewModel> JobItemHolderMap { get; } = new ConcurrentDictionary<BaseSelectedJobItem, BaseJobItemViewModel>();
	}
}
