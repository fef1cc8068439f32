/*
 * Keeps the tree item of one layer and the items of its paths in step with the layer.
 * RefreshCommands throws away the current path items and resolves one PathViewModel per path from
 * the Unity container. Each gets this layer as parent, the same job element holder view model and
 * a SelectedPath for the same holder, is registered in the shared JobItemHolderMap, and then
 * builds its own command items. Dispose unregisters this layer and disposes the path items, which
 * unregister themselves.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Tree item of one layer of a vector graphic; its paths get path view models registered in the
	/// shared item holder map.
	/// </summary>
	public class LayerViewModel : BaseVectorGraphicElementViewModel<SelectedLayer>
	{
		private readonly IUnityContainer _container;

		public ObservableCollection<PathViewModel> Paths { get; } = new ObservableCollection<PathViewModel>();

		public bool IsTextLayer => Item?.VectorGraphicElement is VectorGraphicTextLayer;

		public override bool CanChangeShouldMark => true;

		public LayerViewModel(IUnityContainer container, JobItemHolderService jobItemHolderService) : base(jobItemHolderService)
		{
			_container = container;
		}

		/// <summary>
		/// Old path items are disposed before Clear so their map entries go as well, and ToList
		/// works on a snapshot of the layer's paths. Everything runs synchronously and an already
		/// completed task is returned.
		/// </summary>
		public Task RefreshCommands()
		{
			foreach (var pathViewModel in Paths)
				pathViewModel.Dispose();
			Paths.Clear();
			foreach (var path in Item.VectorGraphicElement.Paths.ToList())
			{
				var pathViewModel = _container.Resolve<PathViewModel>();
				pathViewModel.JobElementHolderViewModel = JobElementHolderViewModel;
				pathViewModel.Parent = this;
				pathViewModel.Item = new SelectedPath
				{
					JobElementHolder = Item.JobElementHolder,
					VectorGraphicElement = path
				};
				Paths.Add(pathViewModel);
				JobItemHolderService.JobItemHolderMap[pathViewModel.Item] = pathViewModel;
				// Must come after Item is set, because the path reads its commands from Item.
				pathViewModel.RefreshCommands();
			}

			RefreshIcon();
			return Task.CompletedTask;
		}

		public void RefreshLabels()
		{
			RaisePropertyChanged(nameof(Label));
			foreach (var pathViewModel in Paths)
				pathViewModel.RefreshLabel();
		}

		public void RefreshIcon()
		{
			IconName = IsTextLayer ? "Text" : "Layer";
		}

		/// <summary>
		/// The path's map entry is removed by its own Dispose.
		/// </summary>
		public void RemovePath(PathViewModel pathViewModel)
		{
			Paths.Remove(pathViewModel);
			pathViewModel.Dispose();
		}

		/// <summary>
		/// Only reorders the tree items; the layer's own path list is not changed here.
		/// </summary>
		public void MovePath(int oldIndex, int newIndex)
		{
			Paths.Move(oldIndex, newIndex);
		}

		internal override string DoGetLabel()
		{
			return Item?.VectorGraphicElement?.Label ?? base.DoGetLabel();
		}

		public override void Show()
		{
			if (Parent != null)
				Parent.IsExpanded = true;
		}

		public override (ISet<int>, ISet<int>) FindPensInUse()
		{
			// The default pen is the layer's own pen, else the vector graphic's pen. In that case
			// the holder's job element must be a BaseMarkableVectorGraphic, or the cast throws.
			var defaultPen = new List<int> { Item.VectorGraphicElement.PenNumber ?? ((BaseMarkableVectorGraphic)JobElementHolderViewModel.JobElementHolder.JobElement).PenNumber };
			return (Item.VectorGraphicElement.GetPenNumbers(defaultPen).Item1, Item.VectorGraphicElement.GetFillingPenNumbers(defaultPen));
		}

		public override void Dispose()
		{
			if (Item != null)
				JobItemHolderService.JobItemHolderMap.TryRemove(Item, out _);
			foreach (var pathViewModel in Paths)
				pathViewModel.Dispose();
			base.Dispose();
		}
	}
}
