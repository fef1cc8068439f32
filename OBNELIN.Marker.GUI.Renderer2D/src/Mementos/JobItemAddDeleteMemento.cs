/*
 * Records the adding or deleting of one job item so that undo and redo alternate between removing
 * it and re-creating it through callbacks supplied by the caller. Restore flips between the two
 * actions on each call. A re-created item is a new object, so Restore publishes a replacement
 * event. This memento and any other subscriber then swap their stored references from the old item
 * to the new one. The handler also cascades matching replacement events for child holders, layers,
 * paths and metafile commands.
 */
using System;
using System.Collections.Generic;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using SkiaSharp;

namespace OBNELIN.Marker.GUI.Renderer2D.Mementos
{
    public class JobItemAddDeleteMemento<TP, TI, TD> : BaseMemento
        where TP : BaseSelectedJobItem
        where TI : BaseSelectedJobItem
    {
        /// <summary>
        /// Starts empty; whatever it holds when Restore re-adds the item is passed to AddCallback.
        /// </summary>
        public IList<TD> ExtraData { get; }

        /// <summary>
        /// Restore walks these view models to set selection, so the map must be assigned before the
        /// first Restore.
        /// </summary>
        public IDictionary<BaseSelectedJobItem, BaseJobItemViewModel> JobItemHolderMap { private get; set; }

        public TI JobItem { get; set; }

        public TP ParentJobItem { get; set; }

        /// <summary>
        /// False means the next Restore re-adds the item and true means it deletes it; Restore
        /// inverts the flag after each call, so undo and redo alternate.
        /// </summary>
        public bool IsAdding { private get; set; } = false;

        public Action DeleteCallback { private get; set; }

        public Func<IList<TD>, BaseJobItemViewModel<TI>> AddCallback { private get; set; }

        public JobItemAddDeleteMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
            ExtraData = new List<TD>();
            // The true argument keeps a strong reference to the handlers, so the memento stays
            // subscribed until Dispose unsubscribes it.
            EventAggregator.GetEvent<JobItemReplacedEvent<TP>>().Subscribe(OnParentJobItemChanged, true);
            EventAggregator.GetEvent<JobItemReplacedEvent<TI>>().Subscribe(OnJobItemChanged, true);
        }

        private void OnParentJobItemChanged((TP OldItem, TP NewItem) x)
        {
            var (oldItem, newItem) = x;

            // Only a replacement of the parent currently held is taken; an event whose new item
            // already equals it is ignored, so repeated publishes change nothing.
            if (ParentJobItem != null &&
                !ParentJobItem.Equals(newItem) &&
                ParentJobItem.Equals(oldItem))
            {
                ParentJobItem = newItem;
            }
        }

        private void OnJobItemChanged((TI OldItem, TI NewItem) x)
        {
            var (oldItem, newItem) = x;

            // Skips events about other items and events whose new item is already held, so each
            // replacement is applied once.
            if (JobItem.Equals(newItem) || !JobItem.Equals(oldItem)) return;

            JobItem = newItem;

            // This is the new item's holder, because JobItem was just reassigned.
            var holder = JobItem.JobElementHolder;

            if (holder is { })
            {
                var jobElement = oldItem.JobElementHolder;
                var newJobElement = newItem.JobElementHolder;
                // Carries the old holder's configuration over to the new holder before its
                // children and graphics are announced.
                newJobElement.CopyConfigurationFrom(jobElement);

                // Old and new children are paired by index, so both holders must have the same
                // children in the same order; each pair is published as a holder replacement so
                // other subscribers retarget.
                for (int i = 0; i < holder.Children.Count; i++)
                {
                    var item = jobElement.Children[i];
                    var newItemChild = newJobElement.Children[i];

                    EventAggregator
                       .GetEvent<JobItemReplacedEvent<SelectedJobElementHolder>>()
                       .Publish((new SelectedJobElementHolder()
                        {
                            JobElementHolder = item,
                            VectorGraphicElement = item
                        },
                        new SelectedJobElementHolder
                        {
                            JobElementHolder = newItemChild,
                            VectorGraphicElement = newItemChild
                        }));
                }

                // The old element is cast to the same type, so it must be a markable persistent
                // vector graphic too. Layers, paths and commands are then paired by index down
                // three levels, with one event per pair: one layer with two paths of three
                // commands each gives 1 + 2 + 6 = 9 events.
                if (newJobElement.JobElement is BaseMarkablePersistentVectorGraphic newJobElementMarkable)
                {
                    var oldJobElementMarkable = (BaseMarkablePersistentVectorGraphic)jobElement.JobElement;

                    var oldLayers = oldJobElementMarkable.VectorGraphicEngine.Layers;
                    var newLayers = newJobElementMarkable.VectorGraphicEngine.Layers;

                    for (int i = 0; i < newLayers.Count; i++)
                    {
                        EventAggregator
                           .GetEvent<JobItemReplacedEvent<SelectedLayer>>()
                           .Publish((new SelectedLayer()
                            {
                                JobElementHolder = jobElement,
                                VectorGraphicElement = oldLayers[i]
                            },
                            new SelectedLayer
                            {
                                JobElementHolder = newJobElement,
                                VectorGraphicElement = newLayers[i]
                            }));

                        var oldPaths = oldLayers[i].Paths;
                        var newPaths = newLayers[i].Paths;

                        for (int j = 0; j < newPaths.Count; j++)
                        {
                            EventAggregator
                               .GetEvent<JobItemReplacedEvent<SelectedPath>>()
                               .Publish((new SelectedPath()
                                {
                                    JobElementHolder = jobElement,
                                    VectorGraphicElement = oldPaths[j]
                                },
                                new SelectedPath
                                {
                                    JobElementHolder = newJobElement,
                                    VectorGraphicElement = newPaths[j]
                                }));

                            var oldCommands = oldPaths[j].Commands;
                            var newCommands = newPaths[j].Commands;
                            for (int k = 0; k < newCommands.Count; k++)
                            {
                                EventAggregator
                                   .GetEvent<JobItemReplacedEvent<SelectedMetafileCommand>>()
                                   .Publish((new SelectedMetafileCommand()
                                    {
                                        JobElementHolder = jobElement,
                                        VectorGraphicElement = oldCommands[k]
                                    },
                                    new SelectedMetafileCommand
                                    {
                                        JobElementHolder = newJobElement,
                                        VectorGraphicElement = newCommands[k]
                                    }));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Alternates between deleting and re-adding the item; returning itself lets the same
        /// object serve as the opposite step next time.
        /// </summary>
        public override IMemento<JobDefinition> Restore(JobDefinition target)
        {
            if (IsAdding)
            {
                // select only the job item to be deleted
                foreach (var deleteViewModel in JobItemHolderMap.Values)
                {
                    deleteViewModel.IsSelected = deleteViewModel is BaseJobItemViewModel<TI> bi && bi.Item.Equals(JobItem);
                }

                // Called after the selection loop, so only this item is selected when it runs.
                DeleteCallback();
            }
            else
            {
                // Re-add branch: every view model is deselected before AddCallback runs.
                foreach (var deleteViewModel in JobItemHolderMap.Values)
                {
                    deleteViewModel.IsSelected = false;
                }

                var newItem = AddCallback(ExtraData);
                // The re-created item is a different object; publishing the pair lets this
                // memento's own handler and other subscribers swap references from the old item to
                // it.
                EventAggregator.GetEvent<JobItemReplacedEvent<TI>>().Publish((JobItem, newItem.Item));
            }

            IsAdding = !IsAdding;

            return this;
        }

        /// <summary>
        /// Gives a rough size of the held item: point count for vector graphics, layers and paths,
        /// thousands of bytes for bitmaps, and 0 otherwise.
        /// </summary>
        public override long GetWeight()
        {
            if (JobItem is SelectedJobElementHolder jeh)
            {
                var jobElement = jeh.JobElementHolder.JobElement;

                switch (jobElement)
                {
                    case BaseMarkableVectorGraphic markable:
                        // guestimate
                        return markable.VectorGraphicEngine.GetPointCount();

                    case BaseMarkableBitmapGraphic persistentVectorGraphic:
                        {
                            var bitmap = persistentVectorGraphic.BitmapHolder.Bitmap;

                            // Integer division, e.g. 2,500,000 bytes gives 2500 and 999 bytes
                            // gives 0; a null bitmap gives 0.
                            return bitmap?.ByteCount / 1000 ?? 0;
                        }
                }
            }
            else if (JobItem is SelectedLayer selectedLayer)
            {
                return selectedLayer.VectorGraphicElement.GetPointCount();
            }
            else if (JobItem is SelectedPath selectedPath)
            {
                return selectedPath.VectorGraphicElement.GetPointCount();
            }

            return 0;
        }

        public override void Dispose()
        {
            // Required because the strong subscriptions made in the constructor would otherwise
            // keep this memento reachable from the event aggregator.
            EventAggregator.GetEvent<JobItemReplacedEvent<TP>>().Unsubscribe(OnParentJobItemChanged);
            EventAggregator.GetEvent<JobItemReplacedEvent<TI>>().Unsubscribe(OnJobItemChanged);

            base.Dispose();
        }
    }
}
