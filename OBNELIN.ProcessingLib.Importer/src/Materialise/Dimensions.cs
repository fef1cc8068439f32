/*
 * Bounds given by a minimum and a maximum Point3D, printed as "min -> max".
 */
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    public class Dimensions
    {
        public Point3D Minimum { get; set; }
        public Point3D Maximum { get; set; }

        public override string ToString()
        {
            return string.Format("{0} -> {1}", this.Minimum, this.Maximum);
        }

        public Dimensions()
        {

        }
    }
}
