/*
 * Shared base for nodes in the job item tree. It builds on selection and expansion state and adds
 * label, visibility, edit and lock flags, each of which raises change notifications. Every
 * instance gets a random Path identifier when it is built. The generic subclass attaches a typed
 * selected job item, and derived classes report the pens they use through FindPensInUse.
 */
using System;
using System.Collections.Generic;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Renderer2D.Services;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public abstract class BaseJobItemViewModel : BaseSelectableViewModel
	{
		private bool _isVisible = true;

		private bool _isEditable;

		private bool _isEditing;

		private string _label;

		private bool _isLocked;

		public JobElementHolderViewModel JobElementHolderViewModel { get; set; }

		public virtual string Label
		{
			// Reads go through DoGetLabel, which subclasses may override. A value set here
			// therefore need not be the value read back.
			get => DoGetLabel();

			set => SetProperty(ref _label, value);
		}

		public virtual bool IsEditable
		{
			get => _isEditable;

			set => SetProperty(ref _isEditable, value);
		}

		public virtual bool IsLocked
		{
			get => _isLocked;

			set => SetProperty(ref _isLocked, value);
		}

		public virtual bool IsVisible
		{
			get => _isVisible;

			set => SetProperty(ref _isVisible, value);
		}

		public virtual bool IsEditing
		{
			get => _isEditing;

			set => SetProperty(ref _isEditing, value);
		}

		protected JobItemHolderService JobItemHolderService { get; }

		public string Path { get; }

		protected BaseJobItemViewModel(JobItemHolderService jobItemHolderService)
		{
			JobItemHolderService = jobItemHolderService;
			// A 16-byte Guid encodes to 24 Base64 characters, and the last two are "=" padding.
			// Taking 22 characters keeps only the data part.
			Path = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace('\\', '_').Substring(0, 22);
		}

		internal virtual string DoGetLabel()
		{
			return _label;
		}

		public abstract (ISet<int>, ISet<int>) FindPensInUse();
	}

	public abstract class BaseJobItemViewModel<T> : 
		BaseJobItemViewModel where T : BaseSelectedJobItem
	{
		public T Item
		{
			get => InternalItem;

			set
			{
				InternalItem = value;
				// Raises the change even when the same item is assigned again.
				RaisePropertyChanged(nameof(Item));
			}
		}

		protected T InternalItem { get; private set; }

		protected BaseJobItemViewModel(JobItemHolderService jobItemHolderService) : base(jobItemHolderService)
		{
		}

		public override string ToString()
		{
			// Gives the item and selection state in quotes, for example "Layer1 - True" with its
			// quotes.
			return $"\"{InternalItem} - {IsSelected}\"";
		}
	}
}
