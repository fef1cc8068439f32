using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.VectorGraphicElement.Importer
{
    /// <summary>
    /// Imports a vector graphic file: SVG through <see cref="SvgImporter"/>, every other format
    /// through <see cref="CadImporter"/>.
    /// </summary>
    public class VectorGraphicImporter
    {
        private static bool IsSvg(string filePath) => Path.GetExtension(filePath)?.ToLower() == ".svg";

        public IList<VectorGraphicLayer> Import(ImportSettings settings, PenSet penSet, out string warning)
        {
            warning = "";
            return IsSvg(settings.FilePath)
                ? new SvgImporter().ImportFile(settings, penSet)
                : new CadImporter().ImportFile(settings, penSet, out warning);
        }

        /// <summary>Imports a drill file; every path it yields stands for one point.</summary>
        public IList<VectorGraphicLayer> ImportPointCloud(ImportSettings settings, PenSet penSet)
            => new CadImporter().ImportFile(settings, penSet, out _);

        public ImageSource GetPreview(string fileName, ivec2 size)
            => IsSvg(fileName) ? new SvgImporter().Preview(fileName, size, 1) : new CadImporter().Preview(fileName, size, 0, false);
    }
}
