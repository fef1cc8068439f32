using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared.GUI;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Events
{
    // Editing the job's items in the workspace and the job tree.

    /// <summary>Payload: the element to add at the job's root and the mementos to record it with (may be null).</summary>
    public class AddRootJobElementEvent : PubSubEvent<(JobElementHolder JobElementHolder, IList<IMemento<JobDefinition>> Mementos)> { }
    public class AddVectorGraphicElementEvent : PubSubEvent<BaseVectorGraphicElement> { }
    public class MetafileCommandAddedEvent : PubSubEvent<(BaseMetafileCommand, VectorGraphicPath, JobElementHolder)> { }
    public class MetafileCommandPropertiesChangedEvent : PubSubEvent { }
    public class RefreshMetafileCommandListEvent : PubSubEvent<BaseMarkableVectorGraphic> { }
    public class CutJobItemEvent : PubSubEvent { }
    public class CopyJobItemEvent : PubSubEvent { }
    /// <summary>Payload: the item that was replaced and the item that replaced it (the undo/redo mementos follow it).</summary>
    public class JobItemReplacedEvent<T> : PubSubEvent<(T OldItem, T NewItem)> { }
    /// <summary>Payload: where to paste; null keeps the items' positions.</summary>
    public class PasteJobItemEvent : PubSubEvent<dvec3?> { }
    public class DeleteJobItemEvent : PubSubEvent { }
    /// <summary>Payload: can cut, can copy, can paste.</summary>
    public class JobItemCutCopyPasteChangedEvent : PubSubEvent<(bool CanCut, bool CanCopy, bool CanPaste)> { }
    public class SelectAllJobElementsEvent : PubSubEvent { }
    public class SelectedJobItemChangedEvent : PubSubEvent { }
    /// <summary>Payload: the alignment to apply to the selected items.</summary>
    public class AlignJobItemsEvent : PubSubEvent<string> { }
    public class CenterJobItemEvent : PubSubEvent { }
    /// <summary>Payload: true to group, false to ungroup.</summary>
    public class GroupJobItemsEvent : PubSubEvent<bool> { }
    public class ConvertJobItemToVectorGraphicEvent : PubSubEvent { }
    public class OptimizeJobItemVectorEvent : PubSubEvent<OptimizationSettings> { }
    /// <summary>Payload: three points of the cutting plane.</summary>
    public class SplitAtPlaneEvent : PubSubEvent<(dvec3, dvec3, dvec3)> { }
    /// <summary>Payload: the template name and whether it is applied (true) or added (false).</summary>
    public class ApplyFillingTemplateEvent : PubSubEvent<(string Name, bool IsApply)> { }
    public class FillingTemplateAddedEvent : PubSubEvent { }
    public class SaveJobElementAsTemplateEvent : PubSubEvent { }
    /// <summary>Payload: true to show the holder's properties even when an element is selected.</summary>
    public class ShowJobElementPropertiesEvent : PubSubEvent<bool> { }
    /// <summary>Payload: the owner of the settings view and the view.</summary>
    public class JobElementUICreating : PubSubEvent<(object Owner, BaseBindableView View)> { }
    public class JobElementUIClosing : PubSubEvent<(object Owner, BaseBindableView View)> { }
    /// <summary>Payload: the pen number to set on the selected items.</summary>
    public class ChangePenEvent : PubSubEvent<int> { }
    /// <summary>Payload: the pen set and the pen numbers to look for.</summary>
    public class FindPenUsageEvent : PubSubEvent<(PenSet, ISet<int>)> { }
    public class RefreshCurrentSharedPenSetEvent : PubSubEvent { }
    public class RefreshStatisticsEvent : PubSubEvent { }
    public class RefreshVariablesEvent : PubSubEvent { }
    public class TransformationChangedEvent : PubSubEvent { }
    public class TransformationCenterChangedEvent : PubSubEvent<dvec3> { }
    /// <summary>Payload: the slice count of the selected element.</summary>
    public class SliceCountChanged : PubSubEvent<int> { }
    /// <summary>Payload: the index of the selected slice.</summary>
    public class SelectedSliceChanged : PubSubEvent<int> { }
    /// <summary>Payload: the bounds of the profiled line and the action that applies the profile.</summary>
    public class ShowRDMLineProfilerEvent : PubSubEvent<(dvec2 MinBound, dvec2 MaxBound, Action Apply)> { }
    public class UpdateRDMLineProfilerPositionsEvent : PubSubEvent<(dvec2 MinBound, dvec2 MaxBound, Action Apply)> { }

    /// <summary>Payload: whether the render cache is cleared, and whether only the selection is updated.</summary>
    public class RefreshWorkspaceEvent : PubSubEvent<(bool ClearCache, bool OnlyUpdateSelection)> { }
    public class WorkspaceRefreshedEvent : PubSubEvent<(string jobName, bool isSimulation)> { }
    /// <summary>Payload: the clicked point in world coordinates.</summary>
    public class WorkspaceMouseClickedEvent : PubSubEvent<dvec3> { }
    /// <summary>Payload: the picked point, and the opposite corner of the drawn rectangle (null for a single pick).</summary>
    public class SelectionRectangleCreatedEvent : PubSubEvent<(dvec3, dvec3?)> { }

    public static class SelectionRectangleCreatedEventExtensions
    {
        /// <summary>Receives drawn rectangles only, as their two corners (an extension, so that handlers of the full payload bind to the event's own Subscribe).</summary>
        public static SubscriptionToken Subscribe(this SelectionRectangleCreatedEvent selectionEvent, Action<(dvec3, dvec3)> action)
            => selectionEvent.Subscribe(x => action((x.Item1, x.Item2.Value)), ThreadOption.PublisherThread, false, x => x.Item2.HasValue);
    }
    /// <summary>Payload: the world rectangle to zoom to.</summary>
    public class ZoomToRectangleEvent : PubSubEvent<System.Windows.Rect> { }
    /// <summary>Payload: the rendered file and the bitmap size.</summary>
    public class RenderAsBitmapEvent : PubSubEvent<(string File, int OutputSize)> { }
    public class AsBitmapRenderedEvent : PubSubEvent { }
    public class AsByteArrayRenderedEvent : PubSubEvent<byte[]> { }
}
