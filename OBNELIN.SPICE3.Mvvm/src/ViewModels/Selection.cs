/*
 * Offers values for picking: each value sits in a Selection item owned by a SelectionGroup, which
 * keeps the picked items in a separate observable list. Toggling an item's IsSelected makes the
 * group rebuild that list from every item's flag. Assigning Selections on the group flips the
 * flags itself through InternalSelect, so the two paths do not call back into each other. Item
 * texts are cached and cleared whenever their group, value or state, or the group's TextFunc,
 * changes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using OBNELIN.SPICE3.Mvvm.Extensions;

namespace OBNELIN.SPICE3.Mvvm.ViewModels;

[DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
public class Selection<T> : ViewModelBase, ISelection
{
	private string GetDebuggerDisplay() =>
		 string.Join(", ", new[] { Text ?? "null", IsSelected ? nameof(IsSelected) : null }.Where(s => !string.IsNullOrEmpty(s)));

	private SelectionGroup<T> _Group;
	/// <summary>
	/// An item must always have a group. When moved to another one, it is deselected and its text
	/// reset without telling either group.
	/// </summary>
	public SelectionGroup<T> Group
	{
		get => _Group ?? throw new ArgumentNullException(nameof(Group));
		set
		{
			if (Set(ref _Group, value ?? throw new ArgumentNullException(nameof(Group))))
			{
				Set(ref _IsSelected, false, nameof(IsSelected));
				Text = null;
			}
		}
	}
	ISelectionGroup ISelection.Group => _Group;
	private T _Value;
	public T Value
	{
		get => _Value;
		set {
			if (Set(ref _Value, value))
			{
				Text = null;
			}
		}
	}
	object ISelection.Value => _Value;

	private bool _IsSelected;
	public bool IsSelected {
		get => _IsSelected;
		// Only an actual change makes the group rebuild its picked list.
		set { if (InternalSelect(value)) { Group.SelectionToggled(this); } }
	}
	private string _Text;
	/// <summary>
	/// Computed on first read and kept; assigning null makes the next read recompute it.
	/// </summary>
	public string Text { get => _Text ?? (_Text = ToString()); set => Set(ref _Text, value); }

	public override string ToString() => Group.TextFunc?.Invoke(this) ?? (Value as object)?.ToString();
	internal Selection(SelectionGroup<T> group) => Group = group;
	/// <summary>
	/// Changes the flag without involving the group, and returns true only when the flag changed.
	/// </summary>
	internal bool InternalSelect(bool isSelected)
	{
		if (Set(ref _IsSelected, isSelected, nameof(IsSelected)))
		{
			Text = null;
			return true;
		}

		return false;
	}

	/// <summary>
	/// A null item converts to default(T).
	/// </summary>
	public static implicit operator T(Selection<T> selection) => selection is not null ? selection.Value : default;
}

[DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
public class SelectionGroup<T> : ObservableCollection<Selection<T>>, ISelectionGroup
{
	private string GetDebuggerDisplay() =>
		 string.Join(", ", new[] { $"Count = {Count}", Selection == null ? null : $"Selection = {Selection}" }.Where(s => !string.IsNullOrEmpty(s)));

	private readonly ObservableCollection<Selection<T>> _Selections = new ObservableCollection<Selection<T>>();

	public string Name { get; }

	public SelectionGroup(Func<Selection<T>, string> text = null, [CallerMemberName] string name = null)
	{
		Name = name;
		TextFunc = text;
	}

	ISelection ISelectionGroup.Selection { get => Selection; set => Selection = (Selection<T>)value; }
	private Selection<T> _Selection;
	public Selection<T> Selection
	{
		// Falls back to the first picked item, cached until Selections next changes.
		get => _Selection ?? (_Selection = _Selections.Count == 0 ? null : _Selections[0]);
		// Replaces the whole picked list with that one item, or empties it for null.
		set => Selections = value == null ? Array.Empty<Selection<T>>() : new Selection<T>[] { value };
	}

	IEnumerable<ISelection> ISelectionGroup.Selections
	{
		get => Selections;
		set => Selections = value switch { null => null, IEnumerable<Selection<T>> ts => ts, _ => value.Cast<Selection<T>>() };
	}
	private static readonly List<Selection<T>> EmptyList = new List<Selection<T>>(0);
	public IEnumerable<Selection<T>> Selections
	{
		get => _Selections;
		set
		{
			// Null counts as empty. Dropped items are deselected and new ones selected; the cache
			// reset, notifications and SelectionChanged follow only if something changed.
			_Selections.Replace(value ?? EmptyList, out var removed, out var added);
			foreach (var selection in removed)
			{
				selection.InternalSelect(false);
			}

			foreach (var selection in added)
			{
				selection.InternalSelect(true);
			}

			if (removed.Count > 0 || added.Count > 0)
			{
				_Selection = null;
				OnPropertyChanged(SelectionsEventArgs);
				OnPropertyChanged(SelectionEventArgs);
				SelectionChanged?.Invoke(this, (removed, added));
			}
		}
	}

	public event EventHandler<(List<Selection<T>> removed, List<Selection<T>> added)> SelectionChanged;

	private Func<Selection<T>, string> _TextFunc;
	public Func<Selection<T>, string> TextFunc {
		get => _TextFunc;
		set
		{
			_TextFunc = value;
			OnPropertyChanged(GetTextFuncEventArgs);
			Refresh();
		}
	}

	/// <summary>
	/// Linear search using Equals below, giving the first match or null.
	/// </summary>
	public Selection<T> this[T value] {
		get {
			foreach (var selection in this)
			{
				if (Equals(value, selection.Value))
				{
					return selection;
				}
			}

			return null;
		}
	}

	public SelectionGroup<T> AddEnums()
	{
		var enumType = typeof(T);

		if (enumType.IsEnum)
		{
			AddRange((T[])Enum.GetValues(enumType));
			return this;
		}

		// For a nullable enum only the enum's values are added, never a null entry; Cast converts
		// the boxed values to T.
		if (enumType.IsGenericType && enumType.GetGenericTypeDefinition() == typeof(Nullable<>))
		{
			var underlyingType = Nullable.GetUnderlyingType(enumType);
			if (underlyingType.IsEnum)
			{
				AddRange(Enum.GetValues(underlyingType).Cast<T>().ToArray());
				return this;
			}
		}

		throw new InvalidCastException(enumType.Name + " is not an enum or a nullable enum");
	}

	public SelectionGroup<T> AddRange(params T[] values) => AddRange(values.AsEnumerable());

	public SelectionGroup<T> AddRange(IEnumerable<T> values)
	{
		foreach (var v in values)
		{
			Add(v);
		}

		return this;
	}

	protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
	{
		// Added items are claimed by this group, and after removals or a reset the pruning of
		// picks runs before the base raises its events.
		if (e.NewItems is { Count: > 0 })
		{
			foreach (Selection<T> o in e.NewItems)
			{
				o.Group = this;
			}
		}

		if (e.OldItems is { Count: > 0 } || e.Action == NotifyCollectionChangedAction.Reset)
		{
			// Drop selections whose items are no longer in this group.
			Selections = _Selections.Where(s => Contains(s)).ToList();
		}

		base.OnCollectionChanged(e);
	}

	public Selection<T> Add(T content)
	{
		var selection = new Selection<T>(this) { Value = content };
		Add(selection);
		return selection;
	}

	public void Refresh()
	{
		foreach (var selection in this)
		{
			selection.Text = null;
		}
	}

	/// <summary>
	/// Checks for the same reference first, then null on either side, then T's own Equals.
	/// </summary>
	public bool Equals(T lhs, T rhs) => ReferenceEquals(lhs, rhs) || (lhs is null ? rhs is null : lhs.Equals(rhs));

	/// <summary>
	/// Clears the selection when the value is absent.
	/// </summary>
	public Selection<T> Select(T value) => Selection = this[value];

	/// <summary>
	/// Rebuilds the picked list from all items in collection order.
	/// </summary>
	public void SelectionToggled(Selection<T> selection) => Selections = this.Where(s => s.IsSelected);

	static readonly PropertyChangedEventArgs SelectionsEventArgs = new PropertyChangedEventArgs(nameof(Selections));
	static readonly PropertyChangedEventArgs SelectionEventArgs = new PropertyChangedEventArgs(nameof(Selection));
	static readonly PropertyChangedEventArgs GetTextFuncEventArgs = new PropertyChangedEventArgs(nameof(TextFunc));
}
