using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.GUI.Common.JobItems
{
    /// <summary>
    /// A job item the user can select: a job element holder, or a layer, path or metafile command
    /// of a vector graphic element, with the holder it belongs to. Two selections of the same
    /// item are equal, so a selection made anew finds the view model kept for it.
    /// </summary>
    public abstract class BaseSelectedJobItem
    {
        public JobElementHolder JobElementHolder { get; set; }

        /// <summary>The selected item itself.</summary>
        public abstract object SelectedElement { get; }

        public override bool Equals(object obj) =>
            obj is BaseSelectedJobItem other && other.GetType() == GetType()
                                             && ReferenceEquals(other.JobElementHolder, JobElementHolder)
                                             && ReferenceEquals(other.SelectedElement, SelectedElement);

        public override int GetHashCode() =>
            (JobElementHolder?.GetHashCode() ?? 0) * 397 ^ (SelectedElement?.GetHashCode() ?? 0);
    }

    /// <summary>
    /// A selected item of type T.
    /// </summary>
    public abstract class BaseSelectedJobItem<T> : BaseSelectedJobItem
    {
        public T VectorGraphicElement { get; set; }

        public override object SelectedElement => VectorGraphicElement;
    }

    /// <summary>
    /// A selected job element: the element's item is its holder.
    /// </summary>
    public class SelectedJobElementHolder : BaseSelectedJobItem<JobElementHolder>
    {
    }

    public class SelectedLayer : BaseSelectedJobItem<VectorGraphicLayer>
    {
    }

    public class SelectedPath : BaseSelectedJobItem<VectorGraphicPath>
    {
    }

    /// <summary>
    /// A selected metafile command; PointIndex is the selected point of a polyline, -1 the
    /// command's start point.
    /// </summary>
    public class SelectedMetafileCommand : BaseSelectedJobItem<BaseMetafileCommand>
    {
        public int PointIndex { get; set; }

        public override bool Equals(object obj) => base.Equals(obj) && ((SelectedMetafileCommand)obj).PointIndex == PointIndex;

        public override int GetHashCode() => base.GetHashCode() ^ PointIndex;
    }
}
