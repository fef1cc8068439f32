// Plain stand-in for the CADImport CAD library (not served). A CAD system is not rebuilt: this
// stand-in reads no drawing file (CreateImageByExtension finds no reader and returns null, so an
// import reports the file as unknown) and writes no CAD or raster file (the exports throw
// NotSupportedException). What it does hold is an in-memory image of layouts, layers and entities
// that the callers build and read. Protection.Register only records its arguments.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;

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

        /// <summary>No drawing format can be read: the stand-in has no reader for any extension.</summary>
        public static CADImage CreateImageByExtension(string fileName) => null;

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

        public void LoadFromFile(string fileName) => throw new NotSupportedException("No CAD file reader: CADImport is a stand-in.");

        public void SetCurrentLayout(int index) => CurrentLayout = Layouts[index];

        public void SaveToStream(Stream stream, ImageFormat format, DRect rect) => throw new NotSupportedException("No CAD renderer: CADImport is a stand-in.");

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
