/*
 * Base for tree nodes that show parts of a vector graphic. Each node links to its parent, holds an
 * icon name and exposes the ShouldMark flag of layer items. Dispose drops the parent and item
 * references, and subclasses define how a node is shown.
 */
using System;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public abstract class BaseVectorGraphicElementViewModel<T> :
		BaseJobItemViewModel<T>, IDisposable
		where T : BaseSelectedJobItem
	{
		private string _iconName;

		public BaseJobItemViewModel Parent { get; set; }

		/// <summary>
		/// Gives null when the held job element is not a markable vector graphic. Throws if
		/// JobElementHolderViewModel is unset.
		/// </summary>
		public BaseMarkableVectorGraphic MarkableVectorGraphic => JobElementHolderViewModel.JobElementHolder.JobElement as
			BaseMarkableVectorGraphic;

		public string IconName
		{
			get => _iconName;
			set => SetProperty(ref _iconName, value);
		}

		protected BaseVectorGraphicElementViewModel(JobItemHolderService jobItemHolderService) : base(jobItemHolderService)
		{
		}

		public bool ShouldMark
		{
			// Items that are not layers always report true.
			get => Item is not SelectedLayer element || element.VectorGraphicElement.VectorGraphicElementMarkerProfile.ShouldMark;

			set
			{
				// Assignments are ignored for items that are not layers. For a layer, the owning
				// job element is also flagged dirty.
				if (Item is SelectedLayer element)
				{
					element.VectorGraphicElement.VectorGraphicElementMarkerProfile.ShouldMark = value;
					element.JobElementHolder.JobElement.IsDirty = true;
					RaisePropertyChanged(nameof(ShouldMark));
				}
			}
		}

		public virtual bool CanChangeShouldMark => false;

		public virtual void Dispose()
		{
			Parent = null;
			// Setting Item goes through its setter, so a property change is raised during
			// disposal.
			Item = default;
		}

		public abstract void Show();
	}
}
