/*
 * Groups five numeric tolerance settings with their defaults, and CopyFrom overwrites every one of
 * them from another instance, returning this for chaining.
 */
namespace OBNELIN.Shared
{
    public class Tolerances
    {
        public Tolerances CopyFrom(Tolerances source)
        {
            Location = source.Location;
            Sort = source.Sort;
            CircleToDrillRadius = source.CircleToDrillRadius;
            CollinearityDistance = source.CollinearityDistance;
            NumOfPoints = source.NumOfPoints;
            return this;
        }

        /// <summary>
        /// These defaults hold only until CopyFrom or a setter replaces them.
        /// </summary>
        public double Location { get; set; } = 500;
        public double Sort { get; set; } = 1;
        public double CircleToDrillRadius { get; set; } = 500;
        public double CollinearityDistance { get; set; } = 100;
        public int NumOfPoints { get; set; } = 500;
    }
}
