// Stand-in for GongSolutions.Wpf.DragDrop (not served by a registry): an items control marked as
// drag source starts a WPF drag of the pressed item through its IDragSource handler (or the default
// one, which drags the item itself); an element marked as drop target hands DragEnter/DragOver/
// DragLeave/Drop to its IDropTarget handler with the item under the pointer and the insert index.
// Adorners are not drawn.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]
[assembly: XmlnsPrefix("urn:gong-wpf-dragdrop", "dd")]

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        object Data { get; set; }
        DragDropEffects Effects { get; set; }
        object SourceItem { get; }
        int SourceIndex { get; }
        IEnumerable SourceCollection { get; }
        UIElement VisualSourceItem { get; }
    }

    public interface IDropInfo
    {
        object Data { get; }
        IDragInfo DragInfo { get; }
        object TargetItem { get; }
        IEnumerable TargetCollection { get; }
        UIElement VisualTargetItem { get; }
        int InsertIndex { get; }
        DragDropEffects Effects { get; set; }
        Type DropTargetAdorner { get; set; }
        DragDropKeyStates KeyStates { get; }
        bool NotHandled { get; set; }
        bool IsSameDragDropContextAsSource { get; }
    }

    public interface IDropHintInfo
    {
        IDragInfo DragInfo { get; }
    }

    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);
        bool CanStartDrag(IDragInfo dragInfo);
        void Dropped(IDropInfo dropInfo);
        void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);
        void DragCancelled();
        bool TryCatchOccurredException(Exception exception);
    }

    public interface IDropTarget
    {
        void DragEnter(IDropInfo dropInfo);
        void DragOver(IDropInfo dropInfo);
        void DragLeave(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
        void DropHint(IDropHintInfo dropHintInfo);
    }

    /// <summary>Names of the adorners a drop target asks for.</summary>
    public static class DropTargetAdorners
    {
        public static Type Highlight { get; } = typeof(DropTargetHighlightAdorner);
        public static Type Insert { get; } = typeof(DropTargetInsertionAdorner);
    }

    public class DropTargetHighlightAdorner { }

    public class DropTargetInsertionAdorner { }

    /// <summary>Drags the pressed item itself, to be copied or moved.</summary>
    public class DefaultDragHandler : IDragSource
    {
        public virtual bool CanStartDrag(IDragInfo dragInfo) => true;

        public virtual void StartDrag(IDragInfo dragInfo)
        {
            dragInfo.Data = dragInfo.SourceItem;
            dragInfo.Effects = dragInfo.Data != null ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
        }

        public virtual void Dropped(IDropInfo dropInfo) { }
        public virtual void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo) { }
        public virtual void DragCancelled() { }
        public virtual bool TryCatchOccurredException(Exception exception) => false;
    }

    internal sealed class DragInfo : IDragInfo
    {
        public object Data { get; set; }
        public DragDropEffects Effects { get; set; }
        public object SourceItem { get; set; }
        public int SourceIndex { get; set; }
        public IEnumerable SourceCollection { get; set; }
        public UIElement VisualSourceItem { get; set; }
        public Point Start;
        public UIElement Source;
    }

    internal sealed class DropInfo : IDropInfo
    {
        public object Data { get; set; }
        public IDragInfo DragInfo { get; set; }
        public object TargetItem { get; set; }
        public IEnumerable TargetCollection { get; set; }
        public UIElement VisualTargetItem { get; set; }
        public int InsertIndex { get; set; }
        public DragDropEffects Effects { get; set; }
        public Type DropTargetAdorner { get; set; }
        public DragDropKeyStates KeyStates { get; set; }
        public bool NotHandled { get; set; }
        public bool IsSameDragDropContextAsSource { get; set; }
    }

    public static class DragDrop
    {
        private static DragInfo _dragInfo;

        /// <summary>Used by a drag source without a DragHandler: drags the pressed item.</summary>
        public static IDragSource DefaultDragHandler { get; } = new DefaultDragHandler();

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached(
            "DragHandler", typeof(IDragSource), typeof(DragDrop));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
        public static IDragSource GetDragHandler(UIElement target) => (IDragSource)target.GetValue(DragHandlerProperty);
        public static void SetDragHandler(UIElement target, IDragSource value) => target.SetValue(DragHandlerProperty, value);
        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= OnDragSourceMouseDown;
            element.PreviewMouseMove -= OnDragSourceMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += OnDragSourceMouseDown;
                element.PreviewMouseMove += OnDragSourceMouseMove;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            element.DragEnter -= OnDragEnter;
            element.DragOver -= OnDragOver;
            element.DragLeave -= OnDragLeave;
            element.Drop -= OnDrop;
            if ((bool)e.NewValue)
            {
                element.DragEnter += OnDragEnter;
                element.DragOver += OnDragOver;
                element.DragLeave += OnDragLeave;
                element.Drop += OnDrop;
            }
        }

        /// <summary>The item container under the event's source inside the items control, and its item and index.</summary>
        private static (UIElement Container, object Item, int Index, IEnumerable Collection) ItemAt(UIElement owner, DependencyObject source)
        {
            var itemsControl = owner as ItemsControl;
            for (var d = source; d != null && d != owner; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                var parentItems = ItemsControl.ItemsControlFromItemContainer(d);
                if (parentItems != null && d is UIElement container)
                {
                    var item = parentItems.ItemContainerGenerator.ItemFromContainer(d);
                    return (container, item, parentItems.Items.IndexOf(item), parentItems.ItemsSource ?? parentItems.Items);
                }
            }
            return (null, null, itemsControl?.Items.Count ?? 0, itemsControl?.ItemsSource ?? itemsControl?.Items);
        }

        private static void OnDragSourceMouseDown(object sender, MouseButtonEventArgs e)
        {
            var owner = (UIElement)sender;
            var (container, item, index, collection) = ItemAt(owner, e.OriginalSource as DependencyObject);
            _dragInfo = item == null ? null : new DragInfo
            {
                Source = owner, Start = e.GetPosition(owner), SourceItem = item, SourceIndex = index,
                SourceCollection = collection, VisualSourceItem = container, Data = item,
            };
        }

        private static void OnDragSourceMouseMove(object sender, MouseEventArgs e)
        {
            var info = _dragInfo;
            if (info == null || e.LeftButton != MouseButtonState.Pressed || info.Source != sender) return;
            var delta = e.GetPosition(info.Source) - info.Start;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            var handler = GetDragHandler(info.Source) ?? DefaultDragHandler;
            _dragInfo = null;
            if (handler == null || !handler.CanStartDrag(info)) return;
            try
            {
                handler.StartDrag(info);
                if (info.Effects == DragDropEffects.None || info.Data == null) return;
                _current = info;
                var result = System.Windows.DragDrop.DoDragDrop(info.Source, new DataObject(typeof(IDragInfo), info), info.Effects);
                if (result == DragDropEffects.None) handler.DragCancelled();
                handler.DragDropOperationFinished(result, info);
            }
            catch (Exception exception) when (handler.TryCatchOccurredException(exception))
            {
            }
            finally
            {
                _current = null;
            }
        }

        private static DragInfo _current;

        private static DropInfo CreateDropInfo(object sender, DragEventArgs e)
        {
            var owner = (UIElement)sender;
            var dragInfo = e.Data.GetData(typeof(IDragInfo)) as IDragInfo;
            var (container, item, index, collection) = ItemAt(owner, e.OriginalSource as DependencyObject);
            return new DropInfo
            {
                DragInfo = dragInfo, Data = dragInfo?.Data ?? e.Data, TargetItem = item, VisualTargetItem = container,
                InsertIndex = index, TargetCollection = collection, KeyStates = e.KeyStates,
                IsSameDragDropContextAsSource = dragInfo != null,
            };
        }

        private static void Handle(object sender, DragEventArgs e, Action<IDropTarget, DropInfo> call)
        {
            var handler = GetDropHandler((UIElement)sender);
            if (handler == null) return;
            var dropInfo = CreateDropInfo(sender, e);
            call(handler, dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = !dropInfo.NotHandled;
        }

        private static void OnDragEnter(object sender, DragEventArgs e) => Handle(sender, e, (h, i) => h.DragEnter(i));

        private static void OnDragOver(object sender, DragEventArgs e) => Handle(sender, e, (h, i) => h.DragOver(i));

        private static void OnDragLeave(object sender, DragEventArgs e) => Handle(sender, e, (h, i) => h.DragLeave(i));

        private static void OnDrop(object sender, DragEventArgs e)
        {
            Handle(sender, e, (h, i) =>
            {
                h.Drop(i);
                if (_current != null) (GetDragHandler(_current.Source) ?? DefaultDragHandler).Dropped(i);
            });
        }
    }
}

namespace GongSolutions.Wpf.DragDrop.Utilities
{
    internal static class NamespaceMarker { }
}
