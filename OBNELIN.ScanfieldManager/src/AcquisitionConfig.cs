/*
 * Holds the settings for one image acquisition as mutable properties with defaults: illumination
 * 1, 600 dpi, maximum area and colour on, and exposure, start and size at zero.
 */
namespace OBNELIN.ScanfieldManager
{
    public class AcquisitionConfig
    {
        public double Illumination { get; set; } = 1f;

        public double ExposureTime { get; set; }

        public double Dpi { get; set; } = 600f;

        public bool UseMaximumArea { get; set; } = true;

        public double StartX { get; set; }

        public double StartY { get; set; }

        public double SizeX { get; set; }

        public double SizeY { get; set; }

        public bool ColorImage { get; set; } = true;


        /// <summary>
        /// Each value appears in property order on one line, e.g. "Dpi=600, UseMaximumArea=True".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Illumination={0}, Exposure={1}, Dpi={2}, UseMaximumArea={3}, Start={4}/{5}, Size={6}/{7}, ColorImage={8}",
                Illumination, ExposureTime, Dpi, UseMaximumArea, StartX, StartY, SizeX, SizeY, ColorImage);
        }
    }
}
