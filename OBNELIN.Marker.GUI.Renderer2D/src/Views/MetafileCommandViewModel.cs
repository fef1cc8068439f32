/*
 * Tree item of one command in a path. PathViewModel creates it, sets Item and registers it in the
 * shared map, and Dispose removes that entry again.
 */
using System.Collections.Generic;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Tree item of one metafile command of a path.
	/// </summary>
	public class MetafileCommandViewModel : BaseVectorGraphicElementViewModel<SelectedMetafileCommand>
	{
		public MetafileCommandViewModel(JobItemHolderService jobItemHolderService) : base(jobItemHolderService)
		{
		}

		internal override string DoGetLabel()
		{
			return Item?.VectorGraphicElement?.ToString();
		}

		/// <summary>
		/// Showing the path first opens the tree above it; the path is then expanded so this
		/// command becomes visible.
		/// </summary>
		public override void Show()
		{
			if (Parent is PathViewModel pathViewModel)
			{
				pathViewModel.Show();
				pathViewModel.IsExpanded = true;
			}
		}

		public override (ISet<int>, ISet<int>) FindPensInUse()
		{
			var pens = new HashSet<int>();
			// Only a set-pen command reports a pen, and the filling set is always empty.
			if (Item.VectorGraphicElement is SetPenMetafileCommand setPen)
				pens.Add(setPen.PenNumber);
			return (pens, new HashSet<int>());
		}

		public override void Dispose()
		{
			if (Item != null)
				JobItemHolderService.JobItemHolderMap.TryRemove(Item, out _);
			base.Dispose();
		}
	}
}
