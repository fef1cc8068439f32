using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.JobElement
{
    /// <summary>
    /// Places one job element in a job: the element, its own condition and configuration (the
    /// holder's model matrix is applied on top of the element's) and, for a flow element, one
    /// child holder per child element, kept in step with the flow's children.
    /// </summary>
    public class JobElementHolder
    {
        private readonly List<JobElementHolder> _children = new List<JobElementHolder>();
        private readonly CommonMarkableJobElement _commonMarkableJobElement;

        public BaseJobElement JobElement { get; private set; }

        public JobElementHolder Parent { get; private set; }

        public IReadOnlyList<JobElementHolder> Children => _children.AsReadOnly();

        public IOPortCondition Condition { get; }

        public MarkableConfiguration MarkableConfiguration { get; }

        /// <summary>
        /// The holder that this one was made from while processing (split or single output).
        /// </summary>
        public JobElementHolder SourceJobElementHolder { get; set; }

        /// <summary>
        /// The flow holder that carries the parts of this element after a split.
        /// </summary>
        public JobElementHolder SplitContent { get; set; }

        public Cuboid TransformedBoundingBox { get; set; }

        public Cuboid NonTransformedBoundingBox { get; set; }

        public dmat4 BoundingBoxTransformMatrix { get; set; } = dmat4.Identity;

        [JsonIgnore]
        public bool IsMarkable => JobElement is BaseMarkableJobElement;

        /// <summary>
        /// Position among the parent's children, 0 without a parent.
        /// </summary>
        [JsonIgnore]
        public int IndexNumber => Parent?._children.IndexOf(this) ?? 0;

        /// <summary>
        /// For a part of a split element: its number among the parts, counted from 1.
        /// </summary>
        [JsonIgnore]
        public string SplitInfo => SourceJobElementHolder?.SplitContent is { } splitContent ? (splitContent._children.IndexOf(this) + 1).ToString() : string.Empty;

        [JsonIgnore]
        public int RepetitionCount => JobElement is BaseMarkableJobElement markableJobElement ? markableJobElement.Executions : 1;

        public JobElementHolder()
        {
            Condition = InstanceResolver.Create<IOPortCondition>();
            MarkableConfiguration = InstanceResolver.Create<MarkableConfiguration>();
            _commonMarkableJobElement = InstanceResolver.Create<Func<CommonMarkableJobElement>>()();
            _commonMarkableJobElement.MarkableConfiguration = MarkableConfiguration;
        }

        /// <summary>
        /// Holds the element. A flow's existing children get child holders, and from then on
        /// children added to or removed from the flow are added to or removed from this holder.
        /// </summary>
        public void SetJobElement(BaseJobElement jobElement)
        {
            if (JobElement is BaseFlowJobElement oldFlow) oldFlow.ChildJobElementsChanged -= OnChildJobElementsChanged;
            if (JobElement is JobMasterFlowJobElement oldMaster) oldMaster.JobElementHoldersAdded -= OnJobElementHoldersAdded;
            if (JobElement is BaseMarkableJobElement oldMarkable) oldMarkable.PenSetUpdated -= TransferAndResetPensFromJobElement;

            JobElement = jobElement;
            if (jobElement != null) jobElement.JobElementHolder = this;
            _children.Clear();

            if (jobElement is BaseFlowJobElement flow)
            {
                foreach (var child in flow.Children) InsertChild(CreateChild(child), _children.Count);
                flow.ChildJobElementsChanged += OnChildJobElementsChanged;
            }
            if (jobElement is JobMasterFlowJobElement master) master.JobElementHoldersAdded += OnJobElementHoldersAdded;
            if (jobElement is BaseMarkableJobElement markable) markable.PenSetUpdated += TransferAndResetPensFromJobElement;
        }

        /// <summary>
        /// Appends the holder as the last child; its element is appended to this holder's flow
        /// when the flow does not hold it yet.
        /// </summary>
        public void AddJobElementHolder(JobElementHolder jobElementHolder)
        {
            InsertChild(jobElementHolder, _children.Count);
            if (JobElement is BaseFlowJobElement flow && !flow.Children.Contains(jobElementHolder.JobElement))
                flow.AddJobElement(jobElementHolder.JobElement);
        }

        /// <summary>
        /// Replaces the children by the given holders without touching the flow's elements.
        /// </summary>
        public void ClearAndSetChildren(IList<JobElementHolder> jobElementHolders)
        {
            foreach (var child in _children) child.Parent = null;
            _children.Clear();
            foreach (var jobElementHolder in jobElementHolders) InsertChild(jobElementHolder, _children.Count);
        }

        /// <summary>
        /// Sets the parent only, without adding this holder to the parent's children.
        /// </summary>
        public void HardSetParent(JobElementHolder parent) => Parent = parent;

        /// <summary>
        /// Takes over the holder-level configuration and condition of the source.
        /// </summary>
        public void CopyConfigurationFrom(JobElementHolder source)
        {
            MarkableConfiguration.CopyFrom(source.MarkableConfiguration);
            Condition.CopyFrom(source.Condition);
        }

        public void Transform(dmat4 transformationMatrix) => _commonMarkableJobElement.Transform(transformationMatrix);

        public void Translate(dvec3 translation) => _commonMarkableJobElement.Translate(translation);

        public void Rotate(double angle) => _commonMarkableJobElement.Rotate(angle, new dvec3(0, 0, 1));

        public void Rotate(double angle, dvec3 axis) => _commonMarkableJobElement.Rotate(angle, axis);

        public void ScalePrepend(dvec3 scale) => _commonMarkableJobElement.ScalePrepend(scale);

        /// <summary>The tile this holder stands for, when it is a tile of a tiled element.</summary>
        [JsonIgnore]
        public TileItem TileItem { get; set; }

        /// <summary>The processing holder last made for this holder.</summary>
        [JsonIgnore]
        public ProcessingHolder LastProcessingHolder { get; set; }

        /// <summary>Counts the renders of this holder; the rendered generation of its panels.</summary>
        [JsonIgnore]
        public int RenderingExecuted { get; set; }

        /// <summary>
        /// The pen penNumber in force for this holder (see ResolvePenSet), its unset values taken
        /// from parentPen and then from defaultPen.
        /// </summary>
        public MarkerPen ResolvePen(int penNumber, MarkerPen parentPen, MarkerPen defaultPen, bool includeJobElement = true)
        {
            var penSet = ResolvePenSet(new PenSet(), includeJobElement);
            var pen = penSet.PenMap.TryGetValue(penNumber, out var own) ? new MarkerPen().CopyFrom(own) : new MarkerPen();
            return pen.InheritValuesFrom(parentPen).InheritValuesFrom(defaultPen);
        }

        public void MoveTo(dvec3 offset) => _commonMarkableJobElement.MoveTo(offset);

        /// <summary>
        /// The model matrix from the job down to this element: every ancestor holder and flow
        /// element, then this holder, then the element's own matrix.
        /// </summary>
        public dmat4 CalculateResultingModelMatrix()
        {
            var matrix = Parent?.CalculateResultingModelMatrix() ?? dmat4.Identity;
            matrix *= MarkableConfiguration.ModelMatrix;
            if (JobElement is ITransformable transformable) matrix *= transformable.MarkableConfiguration.ModelMatrix;
            return matrix;
        }

        /// <summary>
        /// The element's box with its own matrix and, when transformed, also this holder's.
        /// </summary>
        public Cuboid GetBoundingBox(bool transformed)
        {
            var holderMatrix = transformed ? MarkableConfiguration.ModelMatrix : dmat4.Identity;
            return JobElement switch
            {
                BaseMarkableJobElement markable => markable.GetBoundingBox(holderMatrix * markable.MarkableConfiguration.ModelMatrix),
                BaseFlowJobElement flow => flow.GetBoundingBox(transformed ? holderMatrix * flow.MarkableConfiguration.ModelMatrix : dmat4.Identity),
                _ => null
            };
        }

        /// <summary>
        /// The pens in force for this element: the top pen set, then the pen sets of the ancestors
        /// from the top down, then this holder's own (and, with includeJobElement, the element's).
        /// </summary>
        public PenSet ResolvePenSet(PenSet topPenSet, bool includeJobElement = true)
        {
            var holders = new List<JobElementHolder>();
            for (var holder = this; holder != null; holder = holder.Parent) holders.Insert(0, holder);

            var penSet = new PenSet().CopyFrom(topPenSet, false);
            foreach (var holder in holders)
            {
                penSet.MergeFrom(holder.MarkableConfiguration.MarkerProfile.PenSet);
                if (holder != this || includeJobElement)
                    penSet.MergeFrom((holder.JobElement as ITransformable)?.MarkableConfiguration.MarkerProfile.PenSet);
            }
            return penSet;
        }

        /// <summary>
        /// Moves the pens that an import put into the element's own pen set to this holder's pen
        /// set; a pen the holder has already is replaced only when overwritePens is set.
        /// </summary>
        public void TransferAndResetPensFromJobElement(bool overwritePens)
        {
            if (!(JobElement is ITransformable transformable)) return;
            var elementPenSet = transformable.MarkableConfiguration.MarkerProfile.PenSet;
            var holderPenSet = MarkableConfiguration.MarkerProfile.PenSet;
            foreach (var penNumber in elementPenSet.PenMap.Keys.ToList())
            {
                if (holderPenSet.PenMap.ContainsKey(penNumber))
                {
                    if (!overwritePens) continue;
                    holderPenSet.RemovePen(penNumber);
                }
                holderPenSet.AddPen(penNumber, new MarkerPen().CopyFrom(elementPenSet[penNumber]));
            }
            elementPenSet.Clear();
        }

        private JobElementHolder CreateChild(BaseJobElement jobElement)
        {
            var child = new JobElementHolder();
            child.SetJobElement(jobElement);
            return child;
        }

        private void InsertChild(JobElementHolder child, int position)
        {
            child.Parent = this;
            _children.Insert(position, child);
        }

        private void OnChildJobElementsChanged(object sender, ChildJobElementsChangedEventArgs e)
        {
            // Nested flows pass their changes up; their own holders handle them. Else branches are
            // no children of the holder.
            if (sender != JobElement || e.IsElseJobElement) return;

            if (!e.IsRemoved)
            {
                // A holder added through AddJobElementHolder is in place already.
                if (_children.Any(x => x.JobElement == e.JobElement)) return;
                InsertChild(CreateChild(e.JobElement), e.Position < 0 ? _children.Count : Math.Min(e.Position, _children.Count));
            }
            else if (e.JobElement == null)
            {
                foreach (var child in _children) child.Parent = null;
                _children.Clear();
            }
            else
            {
                var child = _children.FirstOrDefault(x => x.JobElement == e.JobElement);
                if (child == null) return;
                _children.Remove(child);
                child.Parent = null;
            }
        }

        /// <summary>
        /// Holders handed to a master flow (to clone or copy them) are only borrowed: they become
        /// children of this holder but keep their parent.
        /// </summary>
        private void OnJobElementHoldersAdded(object sender, IList<JobElementHolder> jobElementHolders)
        {
            _children.AddRange(jobElementHolders);
        }

        public override string ToString() => JobElement?.PluginMetadata.ShortLabel ?? base.ToString();
    }
}
