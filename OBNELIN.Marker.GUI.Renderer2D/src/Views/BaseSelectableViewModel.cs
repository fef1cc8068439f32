/*
 * Holds the selection, highlight and expansion state for tree nodes. An expansion request made
 * while the node is not expandable is remembered and carried out once the node becomes expandable.
 */
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
	public abstract class BaseSelectableViewModel : BindableBase
	{
		private bool _isSelected;
		/// <summary>
		/// Nullable, so a highlight can be neither on nor off.
		/// </summary>
		private bool? _isHighlighted;
		private bool _isExpanded;

		private bool _isExpandable = true;

		private bool _doExpand = false;

		public virtual bool IsSelected
		{
			get => _isSelected;

			set => SetProperty(ref _isSelected, value);
		}

		public virtual bool? IsHighlighted
		{
			get => _isHighlighted;

			set => SetProperty(ref _isHighlighted, value);
		}

		public virtual bool IsExpanded
		{
			get => _isExpanded;
			set
			{
				// When IsExpandable is false, IsExpanded = true only records the request and
				// leaves _isExpanded unchanged. Collapsing is never deferred.
				if (value && !_isExpandable)
				{
					_doExpand = true;
				}
				else
				{
					SetProperty(ref _isExpanded, value);
				}
			}
		}

		public virtual bool IsExpandable
		{
			get => _isExpandable;
			set
			{
				// This is compared before SetProperty overwrites the field. Otherwise a real
				// change from false to true could not be told apart from a repeated assignment.
				var changed = value != _isExpandable;
				SetProperty(ref _isExpandable, value);
				// For example, a request to expand while the node is not expandable, followed by
				// IsExpandable = true, now expands the node.
				if (value && _doExpand && changed)
				{
					IsExpanded = true;
				}
			}
		}
	}
}
