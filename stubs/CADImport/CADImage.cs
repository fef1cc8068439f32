// Stand-in for the CADImport CAD library (not served), written from the project's callers: an
// in-memory image of layouts, layers and entities that the callers build and read, a reader for
// HPGL plot files, ASCII DXF drawings and Excellon drill files (Readers.cs) and writers for DXF
// and HPGL (Export.cs).
// Other drawing formats are not read (CreateImageByExtension returns null); a file that can't be
// parsed leaves the image without a current layout. The import preview draws the entities as lines
// through System.Drawing. Protection.Register only records its arguments.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace CADImport
{
    public static class Protection
    {
        public static string Licensee { get; private set; }

        public static void Register(string userName, string eMail, string key, bool isTrial) => Licensee = userName;
    }

    public enum CADDrawMode { Normal, Black }

    public static class CADConst
    {
        /// <summary>Segments a circle is drawn with, for a drawing of the given extent.</summary>
        public static int SetNumberOfPartsInCurve(DRect rect) => 64;
    }

    public partial class CADImage : IDisposable
    {
        public CADImage()
        {
            Converter = new CADConverter();
        }

        /// <summary>An image for an HPGL (.plt, .hpgl, .hgl) or DXF file or an Excellon drill file (first line M48), else null.</summary>
        public static CADImage CreateImageByExtension(string fileName)
        {
            switch (Path.GetExtension(fileName)?.ToLowerInvariant())
            {
                case ".plt":
                case ".hpgl":
                case ".hgl":
                case ".dxf":
                    return new CADImage();
                default:
                    return IsExcellon(fileName) ? new CADImage() : null;
            }
        }

        public CADConverter Converter { get; }
        public List<CADLayout> Layouts { get; } = new List<CADLayout>();
        public int LayoutsCount => Layouts.Count;
        public CADLayout CurrentLayout { get; private set; }
        public DRect PureExtents { get; set; } = new DRect();
        public DRect Extents { get; set; } = new DRect();
        public DPoint Center { get; set; } = new DPoint();
        public bool IsShowLineWeight { get; set; }
        public float NullWidth { get; set; }
        public int BorderSize { get; set; }
        public CADDrawMode DrawMode { get; set; }
        public bool IsWithoutMargins { get; set; }
        public bool IsWithoutBorder { get; set; }
        public int NumberOfPartsInCircle { get; set; }

        /// <summary>Starts an empty drawing with one model layout.</summary>
        public void InitialNewImage()
        {
            Layouts.Clear();
            Layouts.Add(new CADLayout { Name = "Model" });
            CurrentLayout = Layouts[0];
        }

        /// <summary>
        /// Reads the file into the model layout (and a paper layout for DXF paper-space entities).
        /// A file that can't be parsed leaves no layouts, so CurrentLayout stays null.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            InitialNewImage();
            var isDxf = Path.GetExtension(fileName)?.ToLowerInvariant() == ".dxf";
            var text = File.ReadAllText(fileName, System.Text.Encoding.Default);
            if (!(isDxf ? CADReaders.ReadDxf(text, this) : IsExcellon(fileName) ? CADReaders.ReadExcellon(text, this) : CADReaders.ReadHpgl(text, this)))
            {
                Layouts.Clear();
                CurrentLayout = null;
                return;
            }
            SetCurrentLayout(0);
        }

        private static bool IsExcellon(string fileName)
        {
            if (!File.Exists(fileName))
                return false;
            using (var reader = new StreamReader(fileName))
                return reader.ReadLine()?.Trim() == "M48";
        }

        /// <summary>Selects a layout; PureExtents, Extents and Center then describe its entities.</summary>
        public void SetCurrentLayout(int index)
        {
            CurrentLayout = Layouts[index];
            PureExtents = Extents = CADGeometry.Extents(CurrentLayout.Entities);
            Center = new DPoint(PureExtents.TopLeft.X + PureExtents.Width / 2, PureExtents.BottomRight.Y + PureExtents.Height / 2,
                (PureExtents.z1 + PureExtents.z2) / 2);
        }

        /// <summary>
        /// The preview: the current layout's entities drawn as lines into a picture of the rect's
        /// size, fitted and centred (y up), in their colours (white ones in their layer's, white
        /// as black on the white ground), or all black in Black mode.
        /// </summary>
        public void SaveToStream(Stream stream, ImageFormat format, DRect rect)
        {
            int width = Math.Max(1, (int)Math.Round(rect.Width)), height = Math.Max(1, (int)Math.Round(Math.Abs(rect.Height)));
            var scale = Math.Min(width / Math.Max(PureExtents.Width, 1e-9), height / Math.Max(PureExtents.Height, 1e-9)) * (IsWithoutMargins ? 1 : 0.95);
            System.Drawing.PointF ToPixel(DPoint p) => new System.Drawing.PointF((float)(width / 2.0 + (p.X - Center.X) * scale), (float)(height / 2.0 - (p.Y - Center.Y) * scale));
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                foreach (var entity in CurrentLayout?.Entities ?? new CADEntityCollection())
                {
                    var color = entity.Color.R == 255 && entity.Color.G == 255 && entity.Color.B == 255 && entity.Layer != null ? entity.Layer.Color : entity.Color;
                    if (DrawMode == CADDrawMode.Black || color.R == 255 && color.G == 255 && color.B == 255)
                        color = System.Drawing.Color.Black;
                    using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, color), Math.Max(1, NullWidth)))
                        foreach (var run in CADGeometry.Runs(entity).Where(r => r.Count > 0))
                        {
                            if (run.Count > 1)
                                graphics.DrawLines(pen, run.Select(ToPixel).ToArray());
                            else
                                graphics.FillRectangle(pen.Brush, ToPixel(run[0]).X, ToPixel(run[0]).Y, 1, 1);
                        }
                }
                bitmap.Save(stream, format);
            }
        }

        public void Dispose() { }
    }

    /// <summary>The tables of an image: layers and line types, created on first use by name.</summary>
    public class CADConverter
    {
        private readonly Dictionary<string, CADLayer> _layers = new Dictionary<string, CADLayer>();
        private readonly Dictionary<string, CADLineType> _lineTypes = new Dictionary<string, CADLineType>();
        private readonly List<CADEntity> _loaded = new List<CADEntity>();

        public CADLayer LayerByName(string name)
        {
            if (!_layers.TryGetValue(name, out var layer))
                _layers[name] = layer = new CADLayer { EntName = name };
            return layer;
        }

        public CADLineType LTypeByName(string name)
        {
            if (!_lineTypes.TryGetValue(name, out var lineType))
                _lineTypes[name] = lineType = new CADLineType { Name = name };
            return lineType;
        }

        public CADLayout LayoutByName(string name) => null;

        internal IEnumerable<CADLayer> Layers => _layers.Values;

        /// <summary>Prepares an entity for the image.</summary>
        public void Loads(CADEntity entity) => _loaded.Add(entity);
    }

    public class CADLayer
    {
        public string Name { get; set; }
        public string EntName { get => Name; set => Name = value; }
        public System.Drawing.Color Color { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class CADLineType
    {
        public string Name { get; set; }
    }

    public class CADLayout
    {
        public string Name { get; set; }
        public CADEntityCollection Entities { get; } = new CADEntityCollection();
        public int Count => Entities.Count;

        public void AddEntity(CADEntity entity) => Entities.Add(entity);
    }
}
