/*
 * Describes one processing pass of a job element holder: its holder and element, scan controller,
 * iteration tag, tile, slice, thread, priority and the executions left to start and finish. The
 * tag is a dash-separated list of iteration indices, and a '*' marks a pass beyond the maximum
 * executions. IsFirstIteration and GetPreviousIterationTag read the tag after stripping that
 * marker. Equality and hashing use only the holder, the star-stripped tag and the scan controller,
 * so separate instances for the same pass compare equal.
 */
using System.Linq;
using System;
using GlmSharp;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.VectorGraphicElement;
using Newtonsoft.Json;

namespace OBNELIN.Marker.JobElement
{
    public class ProcessingHolder
    {
        /// <summary>
        /// Null means the pass falls back to its holder's own configuration.
        /// </summary>
        private MarkableConfiguration _markableProcessConfiguration;

        public ProcessingHolder()
        {
        }

        /// <summary>
        /// The editable holder a workspace renders for the element itself (not a processed copy);
        /// the holder remembers it as its last processing holder.
        /// </summary>
        public ProcessingHolder(JobElementHolder jobElementHolder, Guid jobElementId)
        {
            JobElementHolder = jobElementHolder;
            JobElementId = jobElementId;
            IsEditable = true;
            jobElementHolder.LastProcessingHolder = this;
        }

        /// <summary>Identifies this processing pass of the holder, e.g. in per-thread maps.</summary>
        public Guid Id { get; } = Guid.NewGuid();
        public Guid JobElementId { get; set; }
        public BaseJobElement JobElement => JobElementHolder?.JobElement;
        public int ThreadId { get; set; }
        public int Priority { get; set; }
        public bool IsTile => TileItem != null;
        /// <summary>
        /// The main generation is the editable pass of the first iteration.
        /// </summary>
        public bool IsMainProcessingGeneration => IsEditable && IsFirstIteration;
        public JobElementExecutionStatus ExecutionStatus { get; set; }

        /// <summary>
        /// The configuration this pass was processed with; the holder's own one until the
        /// processing sets another.
        /// </summary>
        public MarkableConfiguration MarkableProcessConfiguration
        {
            get => _markableProcessConfiguration ?? JobElementHolder?.MarkableConfiguration;
            set => _markableProcessConfiguration = value;
        }

        public JobElementHolder JobElementHolder { get; set; }
        public bool IsStreaming { get; set; }
        public bool IsIgnored { get; set; }
        public string Tag { get; set; }
        public int SliceIndex { get; set; }
        public BaseScanController ScanController { get; set; }
        public Cuboid BoundingBox { get; set; }
        /// <summary>
        /// Throws if Tag is null; an empty Tag stays empty.
        /// </summary>
        public string IterationTag => Tag.Replace("*", string.Empty);
        /// <summary>
        /// The empty-tag check is needed because splitting "" yields [""], which is not "0". "0-0"
        /// and "0*" are first iterations, while "0-1" is not.
        /// </summary>
        public bool IsFirstIteration => IterationTag.Split('-').All(x => x == "0") || Tag == string.Empty;
        public TileItem TileItem { get; set; }

        public JobElementHolder SingleOutputMaster { get; set; }
        public JobElementHolder SingleOutputContent { get; set; }
        public bool IsSingleOutputContent { get; set; }
        public JobElementHolder SplitMaster { get; set; }
        /// <summary>
        /// A '*' anywhere in the tag marks the pass as past the maximum number of executions.
        /// </summary>
        public bool IsBeyondMaxExecutions => Tag.Contains("*");
        public bool IsEditable { get; set; }
        public bool IsMultiHead { get; set; }
        internal bool IgnoreDynamicContentUpdateOverride { get; set; }
        internal bool BoundingBoxIsProcessed { get; set; }
        internal bool HasBinning { get; set; }
        /// <summary>
        /// Copies every settable property, while this instance keeps its own Id.
        /// </summary>
        public ProcessingHolder CopyFrom(ProcessingHolder source)
        {
            IsIgnored = source.IsIgnored;
            JobElementHolder = source.JobElementHolder;
            IsStreaming = source.IsStreaming;
            RemainingExecutionsToStart = source.RemainingExecutionsToStart;
            RemainingExecutionsToFinish = source.RemainingExecutionsToFinish;
            Tag = source.Tag;
            SliceIndex = source.SliceIndex;
            ScanController = source.ScanController;
            BoundingBox = source.BoundingBox;
            IgnoreDynamicContentUpdateOverride = source.IgnoreDynamicContentUpdateOverride;
            BoundingBoxIsProcessed = source.BoundingBoxIsProcessed;
            ScanControllerTiledJobElementHolder = source.ScanControllerTiledJobElementHolder;
            TileItem = source.TileItem;
            SingleOutputMaster = source.SingleOutputMaster;
            SingleOutputContent = source.SingleOutputContent;
            IsSingleOutputContent = source.IsSingleOutputContent;
            SplitMaster = source.SplitMaster;
            HasBinning = source.HasBinning;
            IsEditable = source.IsEditable;
            IsMultiHead = source.IsMultiHead;
            JobElementId = source.JobElementId;
            ThreadId = source.ThreadId;
            Priority = source.Priority;
            // The backing field is copied rather than the property, so a source that falls back to
            // its holder's configuration keeps falling back instead of fixing the current one.
            _markableProcessConfiguration = source._markableProcessConfiguration;
            ExecutionStatus = source.ExecutionStatus;
            return this;
        }

        public JobElementHolder ScanControllerTiledJobElementHolder { get; set; }

        /// <summary>
        /// Steps the last index back by one: "1-2*" gives "1-1", and "1-0" or an empty tag gives an
        /// empty string. A non-numeric last part makes int.Parse throw.
        /// </summary>
        public string GetPreviousIterationTag()
        {
            if (Tag == string.Empty)
                return string.Empty;

            var split = IterationTag.Split('-');
            var lastIndex = int.Parse(split.Last());
            if (lastIndex == 0)
                return string.Empty;

            split[split.Length - 1] = (lastIndex - 1).ToString();
            return string.Join("-", split);
        }

        public override string ToString()
        {
            return $"{Tag} - {JobElementHolder} - {JobElementHolder.JobElement.JobElementID} - {ScanController}";
        }


        /// <summary>
        /// The star is stripped from both tags, so "0-1" and "0-1*" for the same holder and
        /// controller are equal. Id, thread, priority and the execution counts are ignored.
        /// </summary>
        private bool Equals(ProcessingHolder other)
        {
            return Equals(JobElementHolder, other.JobElementHolder)
                   && string.Equals(IterationTag, other.Tag.Replace("*", string.Empty))
                   && Equals(ScanController, other.ScanController);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact-type check means an instance of a derived type never equals a
            // ProcessingHolder.
            if (obj.GetType() != typeof(ProcessingHolder)) return false;
            return Equals((ProcessingHolder)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (JobElementHolder != null ? JobElementHolder.GetHashCode() : 0);
                // The hash uses the star-stripped tag, matching Equals, so equal instances share a
                // hash code.
                hashCode = (hashCode * 397) ^ (Tag != null ? IterationTag.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ScanController != null ? ScanController.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(ProcessingHolder left, ProcessingHolder right)
        {
            // The static object.Equals handles null operands before calling the override, so
            // comparing with null does not throw.
            return Equals(left, right);
        }

        public static bool operator !=(ProcessingHolder left, ProcessingHolder right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Both counts start at 1, meaning one execution is still pending.
        /// </summary>
        public int RemainingExecutionsToStart { get; set; } = 1;
        public int RemainingExecutionsToFinish { get; set; } = 1;
    }
}
