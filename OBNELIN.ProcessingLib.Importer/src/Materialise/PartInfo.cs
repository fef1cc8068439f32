/*
 * Part metadata: an integer ID, an optional name and bounds, where Dimensions is created with the
 * part and starts non-null.
 */
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    public class PartInfo
    {
        public int ID { get; set; }
        public string? Name { get; set; }
        public Dimensions Dimensions { get; set; } = new Dimensions();

        public override string ToString()
        {
            return string.Format("PartInfo ID:{0} ({1}) {2}", ID, Name, Dimensions);
        }
    }
}
