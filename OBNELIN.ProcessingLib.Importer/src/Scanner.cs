/*
 * Holds scan limits in X and Y plus an optional maximum power and minimum spot diameter. ToString
 * prints one value per line with mm, W and µm units, and a null optional value prints as empty
 * text.
 */
using System;

namespace OBNELIN.ProcessingLib.Importer
{
    internal class Scanner
    {
        public double MinimumX { get; set; }
        public double MaximumX { get; set; }
        public double MinimumY { get; set; }
        public double MaximumY { get; set; }
        public double? MaxPower { get; set; }
        public double? MinSpotDiameter { get; set; }

        public override string ToString()
        {
            return string.Format("Minimum X:  {0} [mm]" + Environment.NewLine + "Maximum X:  {1} [mm]" + Environment.NewLine + "Minimum Y:  {2} [mm]" + Environment.NewLine + "Maximum Y:  {3} [mm]" + Environment.NewLine + "Max Power: {4} [W]" + Environment.NewLine + "Min Spot Diameter: {5} [µm]", this.MinimumX, this.MaximumX, this.MinimumY, this.MaximumY, this.MaxPower, this.MinSpotDiameter);
        }
    }
}
