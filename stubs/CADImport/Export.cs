// Plain stand-in for the CADImport CAD library (not served): its exports. A CAD system is not
// rebuilt, so every export throws NotSupportedException; the raster size dialog only holds the
// size it is given.
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace CADImport
{
    public class CADPainterSettings
    {
        public int DefaultColor { get; set; }
        public int BackgroundColor { get; set; }
        public bool IsShowBackground { get; set; }

        public void SaveParams() { }

        public void RestoreParams() { }
    }

    public class CADPainter
    {
        public CADPainterSettings Settings { get; } = new CADPainterSettings();
    }

    public partial class CADImage
    {
        public CADPainter Painter { get; } = new CADPainter();

        public void ExportToMetafile(string fileName, DRect rect) => throw CADExport.NotSupported();

        public void SaveToFile(string fileName, ImageFormat format, DRect rect, PixelFormat pixelFormat) => throw CADExport.NotSupported();

        public void SaveToStream(Stream stream, ImageFormat format, DRect rect, PixelFormat pixelFormat) => throw CADExport.NotSupported();
    }

    internal static class CADExport
    {
        internal static Exception NotSupported() => new NotSupportedException("No CAD export: CADImport is a stand-in.");
    }
}

namespace CADImport.Export
{
    public abstract class CADExporter : IDisposable
    {
        protected CADExporter(CADImage image) => Image = image;

        public CADImage Image { get; }

        public void SaveToStream(Stream stream) => throw CADExport.NotSupported();

        public void Dispose() { }
    }

    public class CADToHPGL : CADExporter
    {
        public CADToHPGL(CADImage image) : base(image) { }
    }

    public class CADToPDF : CADExporter
    {
        public CADToPDF(CADImage image) : base(image) { }
    }

    public class CADToCGM : CADExporter
    {
        public CADToCGM(CADImage image) : base(image) { }
    }

    public static class CADtoDWG
    {
        public static void SaveAsDWG(CADImage image, string fileName) => throw CADExport.NotSupported();
    }
}

namespace CADImport.Export.DirectCADtoDXF
{
    public class CADtoDXF : CADImport.Export.CADExporter
    {
        public CADtoDXF(CADImage image) : base(image) { }
    }
}

namespace CADImport.CADImportForms
{
    /// <summary>Asks for the raster size of an image export; the size shown is the size taken.</summary>
    public class SetRasterSizeForm : Form
    {
        public CADImage Image { get; set; }
        public DRect CurrentSize { get; set; }
        public string SaveFileName { get; set; }
        public DRect SizeImage => CurrentSize;
        public PixelFormat ImagePixelFormat { get; set; } = PixelFormat.Format24bppRgb;
    }
}
