/*
 * A mutable width and height in doubles; ToString labels the pair as a device size.
 */
namespace OBNELIN.ScanfieldManager
{
    public struct SizeD
    {
        public SizeD(double sizeX, double sizeY)
        {
            SizeX = sizeX;
            SizeY = sizeY;
        }

        public double SizeX { get; set; }

        public double SizeY { get; set; }

        public override string ToString() => string.Format("(device size: {0}x{1})", SizeX, SizeY);
    }
}
