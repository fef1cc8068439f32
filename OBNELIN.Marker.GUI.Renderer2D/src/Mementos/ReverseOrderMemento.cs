/*
 * Undoes and redoes reversing the child order of a vector graphic path, layer or engine; the three
 * concrete classes only fix the element type. Restore performs no reversal itself but invokes a
 * callback supplied by the caller. The stored element is retargeted whenever a replacement event
 * for its type is published, until Dispose unsubscribes.
 */
using System;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SkiaSharp;

namespace OBNELIN.Marker.GUI.Renderer2D.Mementos
{
    public class ReverseCommandOrderMemento : ReverseOrderMemento<VectorGraphicPath>
    {
        #region Public Constructors

        public ReverseCommandOrderMemento(
            IEventAggregator eventAggregator,
            MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion
    }

    public class ReversePathOrderMemento : ReverseOrderMemento<VectorGraphicLayer>
    {
        #region Public Constructors

        public ReversePathOrderMemento(
            IEventAggregator eventAggregator,
            MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion
    }

    public class ReverseLayerOrderMemento : ReverseOrderMemento<VectorGraphicEngine>
    {
        #region Public Constructors

        public ReverseLayerOrderMemento(
            IEventAggregator eventAggregator,
            MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
        }

        #endregion
    }

    public abstract class ReverseOrderMemento<T> : BaseMemento
        where T : BaseVectorGraphicElement
    {
        #region Public Properties

        /// <summary>
        /// The reversed element, of type T whatever its level; GetWeight reads its point count, so
        /// it must be set.
        /// </summary>
        public T Path { get; set; }

        #endregion

        #region Public Constructors

        public ReverseOrderMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver) : base(eventAggregator, jsonContractResolver)
        {
            // Subscribed with a strong reference, so Dispose must unsubscribe it.
            EventAggregator.GetEvent<JobItemReplacedEvent<(JobElementHolder, T)>>().Subscribe(OnJobItemReplaced, true);
        }

        public Action Callback { private get; set; }

        private void OnJobItemReplaced(((JobElementHolder, T) Item1, (JobElementHolder, T) Item2) x)
        {
            // With T constrained to a class, == compares references here; only the element parts
            // of the old and new tuples matter and the holders are ignored.
            if (Path == x.Item1.Item2) Path = x.Item2.Item2;
        }

        #endregion

        #region Public Methods

        public override IMemento<JobDefinition> Restore(JobDefinition target)
        {
            // A null Callback makes Restore do nothing; the memento returns itself for the
            // opposite step.
            Callback?.Invoke();
            return this;
        }

        public override long GetWeight()
        {
            return Path.GetPointCount();
        }

        public override void Dispose()
        {
            EventAggregator.GetEvent<JobItemReplacedEvent<(JobElementHolder, T)>>()
                .Unsubscribe(OnJobItemReplaced);

            base.Dispose();
        }

        #endregion
    }
}
