/*
 * Code-behind for the job tree that keeps the selection of the RadTreeView named JobTree and of a
 * JobDefinitionViewModel in step, in both directions. When the data context arrives, the view
 * gives the view model delegates to focus the tree and to push its selection into the tree. User
 * selection changes flow back in two steps: OnPreviewSelectionChanged marks changes that already
 * match the view model, and OnSelectionChanged forwards the rest. The flags _isSameSelection and
 * _suspendSelectionChanged stop each direction from echoing the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Shared.GUI;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using Telerik.Windows.Controls;

namespace OBNELIN.Marker.GUI.Renderer2D.Views
{
    /// <summary>
    /// Interaction logic for JobDefinitionView.xaml
    /// </summary>
    public partial class JobDefinitionView : BaseBindableView
    {
        /// <summary>
        /// Set on every DataContext change; it is null while the context is not a
        /// JobDefinitionViewModel, and the handlers below assume it is set.
        /// </summary>
        JobDefinitionViewModel _dataContext;
        bool _isSameSelection;
        bool _suspendSelectionChanged;

        public JobDefinitionView()
        {
            // Subscribed before InitializeComponent so that a DataContext assigned while the XAML
            // loads still reaches OnDataContextChanged.
            DataContextChanged += OnDataContextChanged;

            InitializeComponent();

            // The handler is attached to this view's tree only, so it applies to the items of this
            // tree and is released together with the view.
            JobTree.AddHandler(Mouse.MouseDownEvent, new MouseButtonEventHandler(OnTreeViewItemMouseDown), false);

            // The icon converter gets the view model's IconPath only if the context is already set
            // at this point; otherwise it keeps its own default folder.
            if (TryFindResource("VectorGraphicElementIconConverter") is VectorGraphicElementIconConverter converter
                && _dataContext is not null)
                converter.IconPath = _dataContext.IconPath;
        }

        private void OnTreeViewItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindTreeViewItem(e.OriginalSource as DependencyObject);
            if (item is null)
                return;
            // A right click selects the item under the pointer in the view model and marks the
            // event handled, so later handlers that skip handled events do not see it. A click of
            // any button on an item then moves focus to the tree.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                _dataContext.SelectViewModel((BaseJobItemViewModel)item.DataContext);
                e.Handled = true;
            }
            JobTree.Focus();
        }

        private static RadTreeViewItem FindTreeViewItem(DependencyObject source)
        {
            // Walks up from the clicked element until a RadTreeViewItem is found, using visual
            // parents for visuals and logical parents otherwise, since content elements such as
            // text runs have no visual parent. Returns null when the click was outside any item.
            while (source is not null and not RadTreeViewItem)
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            return source as RadTreeViewItem;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _dataContext = DataContext as JobDefinitionViewModel;
            if (_dataContext is null)
                return;
            // These delegates let the view model focus the tree and push its selection without
            // holding a reference to the control.
            _dataContext.FocusTreeDelegate = () => JobTree.Focus();
            _dataContext.SetSelectedItemsDelegate = SetSelectedItemsDelegate;
            _dataContext.DialogService.Caller = this;
        }

        private void SetSelectedItemsDelegate(bool bringIntoView)
        {
            // The selection is copied first, then the tree is refilled with the suspend flag set,
            // so the selection events raised by Clear and Add are not sent back to the view model.
            var selectedItems = _dataContext.SelectedJobItems.ToList();
            _suspendSelectionChanged = true;
            JobTree.SelectedItems.Clear();
            foreach (var newVm in selectedItems)
                JobTree.SelectedItems.Add(newVm);
            _suspendSelectionChanged = false;

            if (!bringIntoView)
                return;

            var first = selectedItems.FirstOrDefault();
            if (first is not null)
            {
                // Builds the full tree path by prefixing each ancestor's Path and a backslash
                // until it reaches an item with no parent or of another type. For path P under
                // layer L under holder H with no parent, the result is H\L\P.
                string path = first.Path;
                BaseJobItemViewModel parent;
                do
                {
                    parent = null;
                    if (first is LayerViewModel layerVm)
                        parent = layerVm.Parent;
                    if (first is PathViewModel pathVm)
                        parent = pathVm.Parent;
                    if (first is MetafileCommandViewModel metafileCommandVm)
                        parent = metafileCommandVm.Parent;
                    if (first is JobElementHolderViewModel jeVm)
                        parent = jeVm.Parent;

                    if (parent is not null)
                        path = $"{parent.Path}\\{path}";

                    first = parent;
                } while (parent is not null);
                JobTree.BringPathIntoView(path, new Point(0, 20));
            }
        }

        private void OnPreviewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_dataContext.SuppressSelectItem)
                return;

            // The change counts as the same selection when every added item is already IsSelected
            // in the view model and every removed item is not, so the tree is only catching up.
            // Adding A (IsSelected true) and removing B (false) gives true; adding C with
            // IsSelected false gives false.
            _isSameSelection = true;
            foreach (var newVm in e.AddedItems)
            {
                if (!((BaseJobItemViewModel)newVm).IsSelected)
                {
                    _isSameSelection = false;
                    break;
                }
            }
            // We check removed item only if all difference can be explained by added items
            if (_isSameSelection)
            {
                foreach (var newVm in e.RemovedItems)
                {
                    if (((BaseJobItemViewModel)newVm).IsSelected)
                    {
                        _isSameSelection = false;
                        break;
                    }
                }
            }
        }
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // Forwards the tree's selection only when the view model is not suppressing it, it is
            // not a mirror of the view model, and SetSelectedItemsDelegate is not refilling the
            // tree. Each item is paired with a set holding only -1.
            if (!_dataContext.SuppressSelectItem
                && !_isSameSelection
                && !_suspendSelectionChanged)
                _dataContext.OnJobSelectedItemsChanged(JobTree.SelectedItems.Cast<BaseJobItemViewModel>().Select(x => (x, new HashSet<int>() { -1 })).ToList(), false, false, false, true);
        }

        private void OnJobItemDoubleClick(object sender, MouseButtonEventArgs mouseButtonEventArgs) => _dataContext.ShowUICommand.Execute(null);

        void OnTreeMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A mouse-up outside any item clears the view model selection by sending an empty
            // list.
            if (FindTreeViewItem(e.OriginalSource as DependencyObject) is null)
                _dataContext.OnJobSelectedItemsChanged(new List<(BaseJobItemViewModel, HashSet<int>)>(), false, false, false, true);
        }

        private void JobTree_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Cancels the focus loss when focus moves to an element whose type name is
            // RadGridResizer, so the tree keeps keyboard focus.
            if (e.NewFocus?.GetType().Name == "RadGridResizer")
                e.Handled = true;
        }
    }
}
