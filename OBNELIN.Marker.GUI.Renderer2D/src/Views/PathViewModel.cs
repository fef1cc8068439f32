/*
 * Keeps the tree item of one path and the items of its metafile commands in step with the path.
 * RefreshCommands disposes the current command items and resolves one MetafileCommandViewModel per
 * command from the Unity container, with this path as parent. It registers each in the shared
 * JobItemHolderMap under its SelectedMetafileCommand and then refreshes all labels. Dispose
 * unregisters the path and disposes the command items.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	/// <summary>
	/// Tree item of one path of a layer; its metafile commands get command view models registered
	/// in the shared item holder map.
	/// </summary>
	public class PathViewModel : BaseVectorGraphicElementViewModel<SelectedPath>
	{
		private readonly IUnityContainer _container;

		public ObservableCollection<MetafileCommandViewModel> MetafileCommands { get; } = new ObservableCollection<MetafileCommandViewModel>();

		public PathViewModel(IUnityContainer container, JobItemHolderService jobItemHolderService) : base(jobItemHolderService)
		{
			_container = container;
			IconName = "Path";
		}

		/// <summary>The path's position among its layer's paths.</summary>
		public int Index => (Parent as LayerViewModel)?.Paths.IndexOf(this) ?? -1;

		/// <summary>
		/// Returns -1 when the item is not one of this path's commands.
		/// </summary>
		public int GetCommandIndex(MetafileCommandViewModel metafileCommandViewModel) => MetafileCommands.IndexOf(metafileCommandViewModel);

		/// <summary>
		/// Old command items are disposed before Clear so their map entries go too, and ToList
		/// works on a snapshot of the path's commands.
		/// </summary>
		public void RefreshCommands()
		{
			foreach (var commandViewModel in MetafileCommands)
				commandViewModel.Dispose();
			MetafileCommands.Clear();
			foreach (var command in Item.VectorGraphicElement.Commands.ToList())
			{
				var commandViewModel = _container.Resolve<MetafileCommandViewModel>();
				commandViewModel.JobElementHolderViewModel = JobElementHolderViewModel;
				commandViewModel.Parent = this;
				commandViewModel.Item = new SelectedMetafileCommand
				{
					JobElementHolder = Item.JobElementHolder,
					VectorGraphicElement = command
				};
				MetafileCommands.Add(commandViewModel);
				JobItemHolderService.JobItemHolderMap[commandViewModel.Item] = commandViewModel;
			}

			// This is where the new command items receive their labels.
			RefreshLabel();
		}

		public void RefreshLabel()
		{
			RaisePropertyChanged(nameof(Label));
			// Command labels are assigned directly, so each one gets a fresh ToString of its
			// command.
			foreach (var commandViewModel in MetafileCommands)
				commandViewModel.Label = commandViewModel.DoGetLabel();
		}

		internal override string DoGetLabel()
		{
			return Item?.VectorGraphicElement?.ToString() ?? base.DoGetLabel();
		}

		/// <summary>
		/// The layer's Show expands the layer's own parent, and this line then expands the layer,
		/// which opens the tree down to this path.
		/// </summary>
		public override void Show()
		{
			if (Parent is LayerViewModel layerViewModel)
				layerViewModel.Show();
			if (Parent != null)
				Parent.IsExpanded = true;
		}

		public override (ISet<int>, ISet<int>) FindPensInUse()
		{
			var layer = (LayerViewModel)Parent;
			// The default pen is the first one that is set among the path's pen, the layer's pen
			// and the vector graphic's pen. For example, a path with no pen on layer pen 3 gives
			// 3. A parent that is not a LayerViewModel makes the cast throw.
			var defaultPen = new List<int> { Item.VectorGraphicElement.PenNumber ?? layer?.Item.VectorGraphicElement.PenNumber ?? ((BaseMarkableVectorGraphic)JobElementHolderViewModel.JobElementHolder.JobElement).PenNumber };
			return (Item.VectorGraphicElement.GetPenNumbers(defaultPen).Item1, Item.VectorGraphicElement.GetFillingPenNumbers(defaultPen));
		}

		public override void Dispose()
		{
			if (Item != null)
				JobItemHolderService.JobItemHolderMap.TryRemove(Item, out _);
			foreach (var commandViewModel in MetafileCommands)
				commandViewModel.Dispose();
			base.Dispose();
		}
	}
}
