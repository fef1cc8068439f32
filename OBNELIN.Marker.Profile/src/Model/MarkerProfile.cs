using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// Marking settings of a markable job element; the kind of element decides which subclass it
    /// carries.
    /// </summary>
    public abstract class MarkerProfile
    {
        public MarkingMode MarkingMode { get; set; }

        public IterationLevel IterationLevel { get; set; }
    }

    /// <summary>
    /// Profile with a pen set: pen numbers of the paths select their pens in it.
    /// </summary>
    public class GenericMarkerProfile : MarkerProfile
    {
        public PenSet PenSet { get; set; } = new PenSet();

        public MarkerPen DefaultPen => PenSet.DefaultPen;
    }

    public class VectorGraphicMarkerProfile : GenericMarkerProfile
    {
    }

    public class BitmapMarkerProfile : GenericMarkerProfile
    {
        public BitmapMode BitmapMode { get; set; }

        public bool Bidirectional { get; set; }
    }

    /// <summary>
    /// Marking settings of one layer of a vector graphic: only layers that should be marked are
    /// sent to the scan controller.
    /// </summary>
    public class VectorGraphicElementMarkerProfile
    {
        public bool ShouldMark { get; set; } = true;

        public VectorGraphicElementMarkerProfile CopyFrom(VectorGraphicElementMarkerProfile source)
        {
            ShouldMark = source.ShouldMark;
            return this;
        }
    }
}
