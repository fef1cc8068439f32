/*
 * Undo and redo steps for edits in the job editor. Job item mementos capture an item's state when
 * JobItem is set, either as JSON or as filling profiles passed through the filling manager. Each
 * Restore swaps that kept state with the item's current one, so alternating calls undo and redo.
 * ModelMatrixMemento does the same with an element's model matrix. MetafileCommandTransformMemento
 * undoes a translation by applying the negated offset. Every Restore returns the memento itself,
 * ready for the opposite direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using Newtonsoft.Json;
using Prism.Events;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Plugin.Mementos
{
    /// <summary>
    /// Undo step for a change of a job item's values. The state is taken when the item is
    /// assigned, before the change; each Restore swaps the kept state with the current one, so the
    /// same memento serves undo and redo.
    /// </summary>
    public abstract class BaseJobItemMemento<TItem, TState> : BaseMemento where TItem : BaseSelectedJobItem
    {
        private TItem _jobItem;
        /// <summary>
        /// Holds the state that is not applied: before the first Restore the old values, after it
        /// the new ones.
        /// </summary>
        private TState _state;

        protected BaseJobItemMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        public TItem JobItem
        {
            get => _jobItem;
            set
            {
                // Assigning JobItem takes the state at once, so it must be set before the change
                // is made. Setting it again replaces the kept state.
                _jobItem = value;
                _state = TakeState();
            }
        }

        /// <summary>Runs after each Restore, to show the restored values.</summary>
        public Action Callback { get; set; }

        public override IMemento<JobDefinition> Restore(JobDefinition target)
        {
            // Order matters: the current state is read before the kept one is written, or it would
            // be lost. Example: kept A and item B; after Restore the item is A and kept is B, and
            // the next Restore gives back B.
            var current = TakeState();
            PutState(_state);
            _state = current;
            Callback?.Invoke();
            return this;
        }

        protected abstract TState TakeState();

        protected abstract void PutState(TState state);

        /// <summary>
        /// Serialize and Populate use the same settings, so whatever Serialize writes, Populate can
        /// read back.
        /// </summary>
        protected string Serialize(object value) => JsonConvert.SerializeObject(value, JsonContractResolver.CreateSerializerSettings());

        /// <summary>
        /// PopulateObject writes onto the existing instance, so references to it held elsewhere
        /// stay valid.
        /// </summary>
        protected void Populate(string state, object value) => JsonConvert.PopulateObject(state, value, JsonContractResolver.CreateSerializerSettings());
    }

    /// <summary>The values of a job element (not its children).</summary>
    public class JobElementPropertyMemento : BaseJobItemMemento<SelectedJobElementHolder, string>
    {
        public JobElementPropertyMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        protected override string TakeState() => Serialize(JobItem.JobElementHolder.JobElement);

        protected override void PutState(string state)
        {
            Populate(state, JobItem.JobElementHolder.JobElement);
            // Unlike the layer and path mementos, this one also marks the element dirty.
            JobItem.JobElementHolder.JobElement.IsDirty = true;
        }
    }

    /// <summary>The values of a layer (not its paths).</summary>
    public class LayerPropertyMemento : BaseJobItemMemento<SelectedLayer, string>
    {
        public LayerPropertyMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        protected override string TakeState() => Serialize(JobItem.VectorGraphicElement);

        protected override void PutState(string state) => Populate(state, JobItem.VectorGraphicElement);
    }

    /// <summary>The values of a path; with IncludeMetafileCommands also its commands.</summary>
    public class PathPropertyMemento : BaseJobItemMemento<SelectedPath, (string Path, IList<(BaseMetafileCommand Command, string State)> Commands)>
    {
        public PathPropertyMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        /// <summary>Set before JobItem: it decides what the state taken then holds.</summary>
        public bool IncludeMetafileCommands { get; set; }

        /// <summary>
        /// Commands are kept as the same instances paired with their JSON, so PutState can put
        /// those very objects back in order and reset their values.
        /// </summary>
        protected override (string Path, IList<(BaseMetafileCommand Command, string State)> Commands) TakeState()
        {
            var path = JobItem.VectorGraphicElement;
            // Without IncludeMetafileCommands the command list is null, and PutState restores only
            // the path's own values.
            var commands = IncludeMetafileCommands ? path.Commands.Select(x => (x, Serialize(x))).ToList() : null;
            return (Serialize(path), commands);
        }

        protected override void PutState((string Path, IList<(BaseMetafileCommand Command, string State)> Commands) state)
        {
            var path = JobItem.VectorGraphicElement;
            Populate(state.Path, path);
            // A null list means no commands were captured, so the path's current commands are left
            // as they are.
            if (state.Commands == null)
                return;
            // All commands are removed and reinserted at their kept index, so commands added after
            // the state was taken disappear and removed ones come back. Example: kept [a, b] and
            // current [a, c]: the path becomes [a, b], with each value reset from its JSON.
            path.RemoveMetafileCommandRange(0, path.Commands.Count);
            for (var i = 0; i < state.Commands.Count; i++)
            {
                Populate(state.Commands[i].State, state.Commands[i].Command);
                path.InsertMetafileCommand(i, state.Commands[i].Command);
            }
        }
    }

    /// <summary>The values of one metafile command.</summary>
    public class MetafileCommandPropertyMemento : BaseJobItemMemento<SelectedMetafileCommand, string>
    {
        public MetafileCommandPropertyMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        protected override string TakeState() => Serialize(JobItem.VectorGraphicElement);

        protected override void PutState(string state) => Populate(state, JobItem.VectorGraphicElement);
    }

    /// <summary>
    /// The fillings of a vector graphic element: copies of its filling profiles.
    /// </summary>
    public abstract class BaseFillingMemento<TItem> : BaseJobItemMemento<TItem, IList<BaseFillingProfile>> where TItem : BaseSelectedJobItem
    {
        protected BaseFillingMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        protected abstract BaseVectorGraphicElement Element { get; }

        /// <summary>
        /// Each profile goes through the manager's CloneProfile. The list itself is built anew, so
        /// adding or removing fillings later does not change it.
        /// </summary>
        protected override IList<BaseFillingProfile> TakeState()
        {
            var fillingManager = Element.FillingManager;
            return fillingManager.FillingProfiles.Select(fillingManager.CloneProfile).ToList();
        }

        protected override void PutState(IList<BaseFillingProfile> state)
        {
            var fillingManager = Element.FillingManager;
            // Clears before adding, so the element ends with just the kept profiles, added in the
            // kept list's order.
            fillingManager.ClearAllFillings();
            foreach (var fillingProfile in state)
                fillingManager.AddFilling(fillingProfile);
        }
    }

    public class JobElementFillingMemento : BaseFillingMemento<SelectedJobElementHolder>
    {
        public JobElementFillingMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        /// <summary>
        /// The fillings are read from the engine of a BaseMarkableVectorGraphic. Any other element
        /// type fails the cast.
        /// </summary>
        protected override BaseVectorGraphicElement Element =>
            ((BaseMarkableVectorGraphic)JobItem.JobElementHolder.JobElement).VectorGraphicEngine;
    }

    public class LayerFillingMemento : BaseFillingMemento<SelectedLayer>
    {
        public LayerFillingMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        /// <summary>
        /// Layers and paths are vector graphic elements themselves, so their fillings are read
        /// directly.
        /// </summary>
        protected override BaseVectorGraphicElement Element => JobItem.VectorGraphicElement;
    }

    public class PathFillingMemento : BaseFillingMemento<SelectedPath>
    {
        public PathFillingMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        protected override BaseVectorGraphicElement Element => JobItem.VectorGraphicElement;
    }

    /// <summary>
    /// Undo step for a transformation of a job element: it swaps the element's model matrix with
    /// the one it had when the holder was assigned.
    /// </summary>
    public class ModelMatrixMemento : BaseTransformationMemento
    {
        private dmat4 _modelMatrix;

        public ModelMatrixMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        public override JobElementHolder JobElementHolder
        {
            get => base.JobElementHolder;
            set
            {
                // Only the first holder assigned gives the kept matrix; reassigning the holder
                // later keeps the original matrix.
                if (base.JobElementHolder is null)
                    _modelMatrix = value.MarkableConfiguration.ModelMatrix;
                base.JobElementHolder = value;
            }
        }

        public override IMemento<JobDefinition> Restore(JobDefinition target)
        {
            // Swaps as the job item mementos do: the current matrix is saved before the kept one
            // is written, so the next Restore returns it.
            var current = JobElementHolder.MarkableConfiguration.ModelMatrix;
            JobElementHolder.MarkableConfiguration.ModelMatrix = _modelMatrix;
            // The dirty flag is set on the configuration that holds the matrix.
            JobElementHolder.MarkableConfiguration.IsDirty = true;
            _modelMatrix = current;
            return this;
        }
    }

    /// <summary>
    /// Undo step for moving all commands of a vector graphic by Offset (as centring does): each
    /// Restore moves them back and keeps the opposite offset for the next one.
    /// </summary>
    public class MetafileCommandTransformMemento : BaseMemento
    {
        public MetafileCommandTransformMemento(IEventAggregator eventAggregator, MementoJsonContractResolver jsonContractResolver)
            : base(eventAggregator, jsonContractResolver)
        {
        }

        public BaseMarkablePersistentVectorGraphic JobElement { get; set; }

        public dvec3 Offset { get; set; }

        public Action Callback { get; set; }

        public override IMemento<JobDefinition> Restore(JobDefinition target)
        {
            // The opposite translation undoes the move. Example: Offset (5,0,0) translates by
            // (-5,0,0), then Offset becomes (-5,0,0), so the next Restore moves by (5,0,0) again.
            JobElement.VectorGraphicEngine.Transform(dmat4.Translate(-Offset));
            JobElement.IsDirty = true;
            Offset = -Offset;
            Callback?.Invoke();
            return this;
        }
    }
}
